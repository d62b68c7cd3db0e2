/*
 * One received message as plain fields. ToAscii decodes as ASCII, turning bytes above 127 into
 * '?'.
 */
using System.Text;

namespace mosquitto.net
{
    public struct Message
    {
        public ushort Mid;
        public byte[] Payload;
        public Qos Qos;
        public bool Retain;
        public string Topic;

        public static string ToAscii(byte[] payload)
        {
            return Encoding.ASCII.GetString(payload);
        }
    }
}
