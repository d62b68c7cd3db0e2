/*
 * Turns a broker URI into connection settings. Host and port come from the URI, the topic from its
 * path plus any '#' part, and options from a query of key=value pairs. Every setting starts at a
 * default. Each known query key then overwrites one property through a handler table built on
 * first use, so a later key wins over an earlier one. Both id and prefix set Id.
 */
using System;
using System.Collections.Generic;

namespace mosquitto.net
{
    public class Arguments
    {
        public const int DefaultKeepAlive = 60;
        public const int DefaultPort = 1883;
        public const string DefaultHost = "localhost";
        public const string DefaultUsername = "";
        public const string DefaultPassword = null;
        public const bool DefaultDebug = false;
        public const bool DefaultClean = true;
        public const Qos DefaultQos = Qos.Once;
        private Dictionary<string, Action<string, string>> _handlers;
        /// <summary>
        /// Process id that makes the default Id distinct per process; prefix also has it appended.
        /// </summary>
        private readonly int _processId;

        public Arguments(Uri uri, int processId)
        {
            _processId = processId;
            KeepAlive = DefaultKeepAlive;
            Username = null;
            Password = DefaultPassword;
            Qos = DefaultQos;
            Debug = DefaultDebug;
            Clean = DefaultClean;

            // For a scheme Uri does not know and no explicit port, Uri gives -1: the default port
            // is used then.
            Port = uri.Port == -1 ? DefaultPort : uri.Port;
            Host = uri.Host;
            // Uri reads the multi-level wildcard '#' as the start of a fragment, and a query after
            // it as part of that fragment, so both are taken back from there.
            var fragment = uri.Fragment.Split(new[] {'?'}, 2);
            Topic = (uri.LocalPath + fragment[0]).Substring(1);
            // With process id 4242 the default is mosq_sub_4242; prefix=cli turns it into
            // cli_4242.
            Id = string.Format("mosq_sub_{0}", _processId);

            // Without a fragment the split yields one part, and the query comes from Uri.Query as
            // usual.
            var query = fragment.Length > 1 ? "?" + fragment[1] : uri.Query;

            if (!string.IsNullOrEmpty(query))
            {
                // Strips the leading '?'. Unknown keys and keys without a value are ignored, and a
                // malformed number or boolean makes Parse throw.
                query = query.Remove(0, 1);
                var args = query.Split(new[] {'&'});
                string[] bits;
                foreach (var arg in args)
                {
                    bits = arg.Split(new[] {'='});
                    // Keys match case-sensitively, so Qos=1 is ignored.
                    if (bits.Length > 1 && Handlers.ContainsKey(bits[0]))
                    {
                        Handlers[bits[0]](bits[0], bits[1]);
                    }
                }
            }
        }

        public int KeepAlive { get; private set; }

        public string Username { get; private set; }

        public string Password { get; private set; }

        public Qos Qos { get; private set; }

        public bool Debug { get; private set; }

        public bool Clean { get; private set; }

        public int Port { get; private set; }

        public string Topic { get; private set; }

        public string Host { get; private set; }

        private Dictionary<string, Action<string, string>> Handlers
        {
            get
            {
                // The handlers close over this instance, so each one sets the properties of the
                // Arguments being built.
                return _handlers ?? (_handlers = new Dictionary<string, Action<string, string>>
                                                     {
                                                         {"keepalive", (key, value) => KeepAlive = int.Parse(value)},
                                                         {"username", (key, value) => Username = value},
                                                         {"password", (key, value) => Password = value},
                                                         {"qos", (key, value) => Qos = (Qos) int.Parse(value)},
                                                         {"debug", (key, value) => Debug = bool.Parse(value)},
                                                         {"clean", (key, value) => Clean = bool.Parse(value)},
                                                         {"id", (key, value) => Id = value},
                                                         {"prefix", (key, value) => Id = string.Format("{0}_{1}", value, _processId)}
                                                     });
            }
        }
        public string Id{ get; private set; }
    }
}
