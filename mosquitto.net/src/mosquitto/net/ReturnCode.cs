/*
 * Wraps a native result code in an object that converts implicitly from int and from Code, and to
 * bool, which is true only for Success. Setting Value also fills the error text, and for ErrorNo
 * ToString returns that text in place of the member's description. Equality with an int or a Code
 * compares Value. Equals and GetHashCode do the same between two instances.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace mosquitto.net
{
    public class ReturnCode
    {
        public enum Code
        {
            [Description("Success")] Success = 0,
            [Description("No memory")] NoMemory = 1,
            [Description("Protocol error")] ProtocolError = 2,
            [Description("Invalid")] InvalidError = 3,
            [Description("No connection")] NoConnection = 4,
            [Description("Connection Refused")] ConnectionRefused = 5,
            [Description("Not found")] NotFound = 6,
            [Description("Connection Lost")] ConnectionLost = 7,
            [Description("SSL Error")] SslError = 8,
            [Description("Payload size")] PayloadSize = 9,
            [Description("Not supported")] NotSupported = 10,
            [Description("Authorization failed")] Authorization = 11,
            [Description("ACL Denied")] AclDenied = 12,
            [Description("Unknown error")] Unknown = 13,
            [Description("Check the errno code")] ErrorNo = 14,
        }

        private Code _code;

        /// <summary>
        /// The int is cast without a check, so a number with no matching member is kept as it is.
        /// </summary>
        public ReturnCode(int id)
        {
            Value = (Code) id;
        }

        public ReturnCode(Code id)
        {
            Value = id;
        }

        public Code Value
        {
            get { return _code; }
            private set
            {
                _code = value;
                LastError = false;
                LastErrorDescription = "";
                // For ErrorNo the text is fetched from the library's mosquitto_strerror, passing
                // the code value itself, and read as an ANSI string.
                if (value == Code.ErrorNo)
                {
                    LastError = true;
                    LastErrorDescription = Marshal.PtrToStringAnsi(libmosquitto.mosquitto_strerror((int) value));
                }
            }
        }

        public bool LastError { get; private set; }

        public string LastErrorDescription { get; set; }

        public static implicit operator ReturnCode(int code)
        {
            return new ReturnCode(code);
        }

        public static implicit operator ReturnCode(Code code)
        {
            return new ReturnCode(code);
        }

        public static implicit operator bool(ReturnCode code)
        {
            // Uses the == overload below, so a null ReturnCode converts to false.
            return code == Code.Success;
        }

        /// <summary>
        /// A null ReturnCode makes both == and != return false, so null is neither equal nor
        /// unequal to any code.
        /// </summary>
        public static bool operator ==(ReturnCode code, int c)
        {
            return code != null ? (int) code.Value == c : false;
        }

        public static bool operator ==(ReturnCode code, Code c)
        {
            return code != null ? code.Value == c : false;
        }

        public static bool operator !=(ReturnCode code, Code c)
        {
            return code != null ? code.Value != c : false;
        }

        public static bool operator !=(ReturnCode code, int c)
        {
            return code != null ? (int) code.Value != c : false;
        }

        public override string ToString()
        {
            if (LastError)
            {
                return LastErrorDescription;
            }
            return Extensions.Description(Value);
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }

        /// <summary>
        /// No == overload exists between two ReturnCode instances, so == on two of them compares
        /// references, while Equals compares Value.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            var code = obj as ReturnCode;
            if (code == null)
            {
                return false;
            }
            return Value == code.Value;
        }
    }
}
