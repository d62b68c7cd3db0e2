/*
 * A console MQTT subscriber that turns its single command-line argument into settings, prints
 * them, and listens on one topic. It creates a client from the id and clean flag, turns on logging
 * if debug is set, and sets credentials when a username is present. It attaches the error, connect
 * and disconnect handlers, then calls Connect. Only when Connect succeeds does it call Start,
 * attach the subscribe and message handlers, and subscribe. It then blocks on a key press and
 * disposes the client. The error handler tries to reconnect and, on success, subscribes again with
 * the same stored arguments.
 */
using System;
using System.Diagnostics;
using System.Text;
using mosquitto.net;

namespace mosquitto.net.subscribe_client
{
    internal class Program
    {
        private static Arguments _arguments;

        private static void Main(string[] args)
        {
            
            // Any count other than exactly one argument ends the program with no output.
            if (args.Length != 1)
            {
                return;
            }
            
   
            _arguments = new Arguments(
                new Uri(args[0].StartsWith("mqtt:")?args[0]:"mqtt:"+(args[0].StartsWith("//")?"":"//")+args[0]),
                Process.GetCurrentProcess().Id);

            Console.WriteLine("Qos={0}", _arguments.Qos);
            Console.WriteLine("debug={0}", _arguments.Debug);
            Console.WriteLine("username={0}", _arguments.Username);
            Console.WriteLine("topic={0}", _arguments.Topic);



            var mqtt = MosquittoFactory.Default(_arguments.Id, _arguments.Clean);
            Console.WriteLine(mqtt.Version);
            if (_arguments.Debug)
            {
                mqtt.InitialiseLog(LogPriority.All, LogDestination.MosqLogStdout);
            }

            if (!string.IsNullOrEmpty(_arguments.Username))
            {
                mqtt.SetUserNamePassword(_arguments.Username, _arguments.Password);
            }

            mqtt.OnError += mqtt_OnError;
                
            mqtt.OnConnection += mqtt_OnConnection;

            mqtt.OnDisconnect += mqtt_OnDisconnect;


            var result = mqtt.Connect(_arguments.Host, _arguments.Port, _arguments.KeepAlive);

            // On any other return code the program ends without printing the result or disposing
            // the client.
            if (result == ReturnCode.Code.Success)
            {
                mqtt.Start();
                mqtt.OnSubscribe += mqtt_OnSubscribe;
                mqtt.OnMessage += mqtt_OnMessage;
                Subscribe(mqtt, _arguments);
                Console.ReadKey();
                mqtt.Dispose();
            }
             
        }

        private static void mqtt_OnError(IMosquitto mqtt, ReturnCode rc)
        {
            Console.WriteLine("Error {0}", rc);

            // Each error leads to one reconnect attempt; the handler has no argument list, so it
            // resubscribes from the static _arguments.
            if (mqtt.Reconnect() == ReturnCode.Code.Success)
            {
                Console.WriteLine("Resubscribing");
                Subscribe(mqtt, _arguments);
            }
            else
            {
                Console.WriteLine("Reconnect failed");
            }
                
        }

        private static void Subscribe(IMosquitto mqtt, Arguments args)
        {
            // The id starts at 0 and is passed by ref; the value it holds afterwards is not read.
            ushort id = 0;
            mqtt.Subscribe(ref id, args.Topic, args.Qos);
        }

        private static void mqtt_OnDisconnect(IMosquitto mqtt, ReturnCode rc)
        {
            Console.WriteLine("Disconnected {0}", rc);
        }

        private static void mqtt_OnConnection(IMosquitto mqtt, ConnectionResult result)
        {
            Console.WriteLine("Connected {0}", result.Description());
        }

        private static void mqtt_OnMessage(IMosquitto mqtt, Message message)
        {
            Console.WriteLine("# {0}", message.Mid);
            Console.WriteLine("Topic {0}", message.Topic);
            // Decodes the payload as ASCII, so bytes above 127 print as '?'.
            Console.WriteLine("Value {0}", Encoding.ASCII.GetString(message.Payload));
        }

        private static void mqtt_OnSubscribe(IMosquitto mqtt, ushort mid, byte[] grantedQos)
        {
            Console.WriteLine("#Number subs. {0}", mid);
        }
    }
}
