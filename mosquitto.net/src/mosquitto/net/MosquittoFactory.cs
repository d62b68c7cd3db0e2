/*
 * Default returns a new Mosquitto client for the id and clean flag.
 */
namespace mosquitto.net
{
    public class MosquittoFactory
    {
        public static IMosquitto Default(string id, bool clean)
        {
            return new Mosquitto(id, clean);
        }
    }
}
