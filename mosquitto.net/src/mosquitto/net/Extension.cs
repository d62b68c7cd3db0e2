/*
 * Returns a ConnectionResult's text from the DescriptionAttribute on its enum member, or the
 * member name when the member has none.
 */
using System.ComponentModel;
using System.Reflection;

namespace mosquitto.net
{
    public static class Extension
    {
        public static string Description(this ConnectionResult value)
        {
            var info = value.GetType().GetField(value.ToString());
            var attributes = (DescriptionAttribute[])info.GetCustomAttributes(typeof(DescriptionAttribute), false);
            if (attributes.Length > 0)
            {
                return attributes[0].Description;
            }
            return value.ToString();
        }
    }
}
