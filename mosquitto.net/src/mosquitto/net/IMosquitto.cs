/*
 * Declares the managed side of an MQTT client built on the native libmosquitto C library: option
 * enums, the IMosquitto contract that callers program against, and the raw P/Invoke layer beneath
 * it. The libmosquitto class binds the C functions, and most of them take the IntPtr handle that
 * mosquitto_new returns. The delegate types at the end describe the C function pointers that the
 * *_callback_set imports register. The native side calls them back with that handle and with the
 * cookie given to mosquitto_new. _Message mirrors the native message struct that a message
 * callback receives as a pointer.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace mosquitto.net
{
    #region Enums

    /// <summary>
    /// Bit flags, so priorities combine: Warning | Error gives 4 + 8 = 12, and All is 255, which
    /// covers every bit of the five single levels (1 + 2 + 4 + 8 + 16 = 31).
    /// </summary>
    [Flags]
    public enum LogPriority
    {
        Info = libmosquitto.MOSQ_LOG_INFO,
        Notice = libmosquitto.MOSQ_LOG_NOTICE,
        Warning = libmosquitto.MOSQ_LOG_WARNING,
        Error = libmosquitto.MOSQ_LOG_ERR,
        Debug = libmosquitto.MOSQ_LOG_DEBUG,
        All = libmosquitto.MOSQ_LOG_ALL
    }

    /// <summary>
    /// These reuse the values 4 and 8 of Warning and Error but go in a separate argument of
    /// InitialiseLog, so the two enums must not be mixed.
    /// </summary>
    [Flags]
    public enum LogDestination
    {
        /// <summary>
        /// None is 0, so HasFlag(MosqLogNone) is true for every value, and OR-ing it with another
        /// member leaves that member unchanged.
        /// </summary>
        MosqLogNone = libmosquitto.MOSQ_LOG_NONE,
        MosqLogStdout = libmosquitto.MOSQ_LOG_STDOUT,
        MosqLogStderr = libmosquitto.MOSQ_LOG_STDERR
    }

    /// <summary>
    /// Members have implicit values, from Success 0 to Unknown 6, so any integer cast to this type
    /// depends on this order; each Description holds the readable text for its member.
    /// </summary>
    public enum ConnectionResult
    {
        [Description("Success")]
        Success,
        [Description("Unacceptable protocol version")]
        IncorrectProtocol,
        [Description("Identifier rejected")]
        IndentifierRejected,
        [Description("Broker unavailable")]
        BrokerUnavailable,
        [Description("Bad username or password")]
        BadUsernameOrPassword,
        [Description("Not authorized")]
        NotAuthorized,
        [Description("Unknown")]
        Unknown
    }

    /// <summary>
    /// The values 0, 1 and 2 are the MQTT quality-of-service levels and match the int qos that the
    /// native publish, subscribe and will functions take.
    /// </summary>
    public enum Qos
    {
        Once = 0,
        Confirmation = 1,
        Handshake = 2
    }

    #endregion
    #region IMosquitto

    /// <summary>
    /// Connect hands its ReturnCode back directly, while ConnectAsync delivers it through the
    /// callback; the client is IDisposable.
    /// </summary>
    public interface IMosquitto : IDisposable
    {
        string Version { get; }

        event Action<IMosquitto, ConnectionResult> OnConnection;
        event Action<IMosquitto, ReturnCode> OnDisconnect;
        event Action<IMosquitto, ReturnCode> OnError;

        ReturnCode InitialiseLog(LogPriority priorities, LogDestination destination);
        /// <summary>
        /// payloadlen is given apart from payload, matching the native will function, which takes
        /// an explicit length.
        /// </summary>
        ReturnCode SetWill(bool will, String topic, uint payloadlen, Byte[] payload, Qos qos, Boolean retain);
        ReturnCode SetUserNamePassword(String username, String password);
        ReturnCode Connect(String host, int port, int keepalive);
        void ConnectAsync(String host, int port, int keepalive, Action<ReturnCode> callback);
        void Start();
        ReturnCode Reconnect();
        ReturnCode Disconnect();

        #region Subscribing

        event Action<IMosquitto, UInt16, Byte[]> OnSubscribe;
        event Action<IMosquitto, Message> OnMessage;
        event Action<IMosquitto, UInt16> OnUnsubscribe;
        /// <summary>
        /// mid is passed by reference, like the native message id argument, and has the same UInt16
        /// type that OnSubscribe and OnUnsubscribe report.
        /// </summary>
        ReturnCode Subscribe(ref UInt16 mid, String sub, Qos qos);
        ReturnCode Unsubscribe(ref UInt16 mid, String sub);

        /// <summary>
        /// These overloads take a topic and Qos instead of a ref mid and deliver Message values as
        /// a stream or to an action. The IDisposable they return is the usual handle for ending
        /// such a subscription, and the last overload also takes a predicate on Message.
        /// </summary>
        IObservable<Message> Subscribe(String topic, Qos qos);
        IDisposable Subscribe(String topic, Qos qos, Action<Message> subscribe);
        IDisposable Subscribe(String topic, Qos qos, Action<Message> subscribe, Func<Message, bool> where);

        #endregion
        #region Publishing

        event Action<IMosquitto, UInt16> OnPublished;
        ReturnCode Publish(ref UInt16 mid, String topic, Byte[] payload, Qos qos, bool retain);

        #endregion
    }

    #endregion
    #region MosquittoApi

    /// <summary>
    /// Sequential with Pack=8, so field offsets follow the C struct; reordering, adding or retyping
    /// a field shifts the offsets read from the native message pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=8)]
    public struct _Message
    {
        public UInt16 mid;
        /// <summary>
        /// The topic is a NUL-terminated ANSI C string, turned into a managed string when the
        /// struct is marshalled.
        /// </summary>
        [MarshalAs(UnmanagedType.LPStr)]
        public String topic;
        /// <summary>
        /// payload stays a raw pointer and payloadlen gives its byte count, so the bytes must be
        /// copied out of native memory using that length.
        /// </summary>
        public IntPtr payload;
        public UInt32 payloadlen;
        /// <summary>
        /// Holds the numeric level that the Qos enum names.
        /// </summary>
        public Int32 qos;
        /// <summary>
        /// C's bool is one byte.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public bool retain;
    };

    /// <summary>
    /// Raw bindings: every function except mosquitto_new and the library-wide init, cleanup,
    /// version and strerror calls takes the handle from mosquitto_new as its first argument.
    /// </summary>
    public static class  libmosquitto
    {
        /// <summary>
        /// NONE, STDOUT and STDERR feed LogDestination; the other constants feed LogPriority.
        /// </summary>
        public const int MOSQ_LOG_NONE = 0;
        public const int MOSQ_LOG_STDOUT = 4;
        public const int MOSQ_LOG_STDERR = 8;
        public const int MOSQ_LOG_INFO = 1;
        public const int MOSQ_LOG_NOTICE = 2;
        public const int MOSQ_LOG_WARNING = 4;
        public const int MOSQ_LOG_ERR = 8;
        public const int MOSQ_LOG_DEBUG = 16;
        public const int MOSQ_LOG_ALL = 255;

        /// <summary>
        /// Only this import sets SetLastError, so Marshal.GetLastWin32Error after it reflects the
        /// connect attempt; host is marshalled as an ANSI C string.
        /// </summary>
        [DllImport("libmosquitto.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError=true)]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern int mosquitto_connect([In] IntPtr mosq, [In] [MarshalAs(UnmanagedType.LPStr)] String host, [In] [MarshalAs(UnmanagedType.I4)] int port, [In] [MarshalAs(UnmanagedType.I4)] int keepalive);

        /// <summary>
        /// The native side keeps only a function pointer to the delegate. The delegate passed in
        /// must stay referenced from managed code for as long as the handle may call it, or the
        /// garbage collector can reclaim it. The same holds for each *_callback_set import below.
        /// </summary>
        [DllImport("libmosquitto.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = true)]
        public static extern void mosquitto_connect_callback_set([In] IntPtr mosq, [In] ConnectCallback on_connect);

        /// <summary>
        /// Frees the handle, which must not be passed to any other call afterwards.
        /// </summary>
        [DllImport("libmosquitto.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = true)]
        public static extern void mosquitto_destroy([In] IntPtr mosq);

        [DllImport("libmosquitto.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern int mosquitto_disconnect([In] IntPtr mosq);

        [DllImport("libmosquitto.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = true)]
        public static extern void mosquitto_disconnect_callback_set([In] IntPtr mosq, [In] DisconnectCallback on_disconnect);

        [DllImport("libmosquitto.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern int mosquitto_lib_cleanup();

        /// <summary>
        /// Library-wide setup, separate from the per-handle mosquitto_new and mosquitto_destroy;
        /// init comes before any handle is created and cleanup after all are destroyed.
        /// </summary>
        [DllImport("libmosquitto.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern int mosquitto_lib_init();

        /// <summary>
        /// Reports the version through three out ints rather than a return value.
        /// </summary>
        [DllImport("libmosquitto.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = true)]
        public static extern void mosquitto_lib_version([Out] [MarshalAs(UnmanagedType.I4)]out int major, [Out] [MarshalAs(UnmanagedType.I4)] out int minor, [Out] [MarshalAs(UnmanagedType.I4)]out int revision);

        [DllImport("libmosquitto.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = true)]
        public static extern void mosquitto_log_callback_set([In] IntPtr mosq, [In] LogCallback on_log);

        /// <summary>
        /// Runs one pass of network reads, writes and housekeeping, waiting up to timeout
        /// milliseconds on the socket. The loop_read, loop_write and loop_misc imports split that
        /// pass into steps for callers that watch mosquitto_socket themselves.
        /// </summary>
        [DllImport("libmosquitto.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern int mosquitto_loop([In] IntPtr mosq, [In] [MarshalAs(UnmanagedType.I4)] int timeout, [In] [MarshalAs(UnmanagedType.I4)] int max_packets);

        [DllImport("libmosquitto.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern int mosquitto_loop_misc([In] IntPtr mosq);

        [DllImport("libmosquitto.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern int mosquitto_loop_read([In] IntPtr mosq);

        [DllImport("libmosquitto.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern int mosquitto_loop_write([In] IntPtr mosq);

        [DllImport("libmosquitto.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true)]
        public static extern void mosquitto_message_callback_set([In] IntPtr mosq, [In] MessageCallback on_message);

        [DllImport("libmosquitto.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = true)]
        public static extern void mosquitto_message_retry_set([In] IntPtr mosq, [In] int message_retry);

        /// <summary>
        /// Creates the handle. obj is the cookie that comes back as the second argument of each
        /// callback delegate, and clean_session is marshalled as a one-byte C bool.
        /// </summary>
        [DllImport("libmosquitto.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true)]
        public static extern IntPtr mosquitto_new([In] [MarshalAs(UnmanagedType.LPStr)] String id, [In] [MarshalAs(UnmanagedType.I1)] Boolean clean_session, [In] IntPtr obj);

        /// <summary>
        /// The payload array is marshalled as a bare pointer with no length, so payloadlen must
        /// agree with it. mid is passed as a pointer to the caller's UInt16.
        /// </summary>
        [DllImport("libmosquitto.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern int mosquitto_publish([In] IntPtr mosq, [In] ref UInt16 mid, [In] [MarshalAs(UnmanagedType.LPStr)] String topic, [In] UInt32 payloadlen, [In] Byte[] payload, [In] [MarshalAs(UnmanagedType.I4)] Int32 qos, [In] [MarshalAs(UnmanagedType.I1)] Boolean retain);

        [DllImport("libmosquitto.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = true)]
        public static extern void mosquitto_publish_callback_set([In] IntPtr mosq, [In]PublishCallback on_publish);

        [DllImport("libmosquitto.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern int mosquitto_reconnect([In] IntPtr mosq);

        [DllImport("libmosquitto.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern int mosquitto_socket([In] IntPtr mosq);

        /// <summary>
        /// sub is the topic filter, marshalled as an ANSI C string.
        /// </summary>
        [DllImport("libmosquitto.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern int mosquitto_subscribe([In] IntPtr mosq, [In] ref UInt16 mid, [In] [MarshalAs(UnmanagedType.LPStr)] string sub, [In] [MarshalAs(UnmanagedType.I4)] Int32 qos);

        [DllImport("libmosquitto.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = true)]
        public static extern void mosquitto_subscribe_callback_set([In] IntPtr mosq, [In] SubscribeCallback on_subscribe);

        [DllImport("libmosquitto.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern int mosquitto_unsubscribe([In] IntPtr mosq, [In] ref UInt16 mid, [In] [MarshalAs(UnmanagedType.LPStr)] String sub);

        [DllImport("libmosquitto.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = true)]
        public static extern void mosquitto_unsubscribe_callback_set([In] IntPtr mosq, [In] UnsubscribeCallback on_unsubscribe);

        /// <summary>
        /// Credentials are sent in the connect packet, so this call only affects later
        /// mosquitto_connect or mosquitto_reconnect calls.
        /// </summary>
        [DllImport("libmosquitto.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern int mosquitto_username_pw_set([In] IntPtr mosq, [In] [MarshalAs(UnmanagedType.LPStr)] String username, [In] [MarshalAs(UnmanagedType.LPStr)] string password);

        /// <summary>
        /// The will travels in the connect packet, so it must be set, or cleared with
        /// mosquitto_will_clear, before mosquitto_connect; payloadlen must match the array for the
        /// same reason as in publish.
        /// </summary>
        [DllImport("libmosquitto.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern int mosquitto_will_set([In] IntPtr mosq, [In] [MarshalAs(UnmanagedType.LPStr)] string topic, [In] UInt32 payloadlen, [In] Byte[] payload, [In] [MarshalAs(UnmanagedType.I4)] Int32 qos, [In] [MarshalAs(UnmanagedType.I1)] bool retain);

        [DllImport("libmosquitto.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern int mosquitto_will_clear([In] IntPtr mosq);

        /// <summary>
        /// For MOSQ_ERR_ERRNO the text is the system's message for the current errno.
        /// </summary>
        [DllImport("libmosquitto.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = true)]
        public static extern IntPtr mosquitto_strerror([In] [MarshalAs(UnmanagedType.I4)] int mosq_errno);
    }

    /// <summary>
    /// cookie is the obj passed to mosquitto_new, and rc is the connect result reported for the
    /// attempt.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ConnectCallback(IntPtr mosquitto, IntPtr cookie, int rc);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void DisconnectCallback(IntPtr mosquitto, IntPtr cookie, int rc);

    /// <summary>
    /// message points to a native struct laid out as _Message.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void MessageCallback(IntPtr mosquitto, IntPtr cookie, IntPtr message);

    /// <summary>
    /// grantedQos points to qosCount native ints, one granted level for each requested topic.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void SubscribeCallback(IntPtr mosquitto, IntPtr cookie, ushort mid, int qosCount, IntPtr grantedQos);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void UnsubscribeCallback(IntPtr mosquitto, IntPtr cookie, ushort mid);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void PublishCallback(IntPtr mosquitto, IntPtr cookie, ushort mid);

    /// <summary>
    /// level is one of the MOSQ_LOG_* priority bits, and str points to a native C string.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void LogCallback(IntPtr mosquitto, IntPtr cookie, int level, IntPtr str);

    
    #endregion
}
