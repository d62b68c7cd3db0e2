/*
 * Wraps one native libmosquitto client handle with events and an observable message stream. The
 * constructor initialises the library for the first live instance and pins itself with a GCHandle,
 * which is passed to the library as the user value. It also registers static callbacks that turn
 * that value back into the instance and raise its delegate fields. Start runs a long-running loop
 * task that calls mosquitto_loop about every 100 ms. On a failure other than NoConnection it
 * reconnects and replays the recorded subscriptions, or raises OnError if reconnecting fails.
 * Dispose stops the loop, releases the handle and cleans up the library after the last instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace mosquitto.net
{
    public class Mosquitto : IMosquitto, IDisposable
    {
        /// <summary>
        /// Number of live instances. The constructor raises it and Dispose lowers it, both
        /// atomically, so that mosquitto_lib_init pairs with mosquitto_lib_cleanup.
        /// </summary>
        private static int _libraryRefCounter;
        /// <summary>
        /// Maps each topic given to Subscribe to its first QoS; Resubscribe replays these after a
        /// reconnect. Access is guarded by locking the dictionary itself.
        /// </summary>
        private readonly Dictionary<string, Qos> _subscriptions = new Dictionary<string, Qos>();
        private readonly IntPtr _handle;
        /// <summary>
        /// The callback delegates live in static fields so the function pointers handed to native
        /// code stay valid. A delegate referenced only by native code could be collected, and a
        /// later callback would then call into freed memory.
        /// </summary>
        private static readonly MessageCallback MessageCallback;
        private static readonly SubscribeCallback SubscribeCallback;
        private static readonly UnsubscribeCallback UnsubscribeCallback;
        private static readonly PublishCallback PublishCallback;
        private static readonly DisconnectCallback DisconnectCallback;
        private static readonly ConnectCallback ConnectCallback;
        private static readonly LogCallback LogCallback;
        /// <summary>
        /// Log filter and destinations, set by InitialiseLog and read by OnLogCallback.
        /// </summary>
        private LogPriority _logPriorities;
        private LogDestination _logDestination;
        /// <summary>
        /// Built by the first successful observable Subscribe and shared by all later ones.
        /// </summary>
        private IObservable<Message> _observable;
        /// <summary>
        /// The loop task. Before Start it is an unstarted task from the constructor, so Stop and
        /// Dispose always have one to inspect.
        /// </summary>
        private Task _task;
        private bool _disposed;
        /// <summary>
        /// Normal handle to this instance. It keeps the object reachable until Dispose frees it,
        /// and its pointer is the cookie every native callback receives.
        /// </summary>
        private GCHandle _this;
        /// <summary>
        /// Cancels Loop. Start replaces it with a fresh source once the old loop has ended.
        /// </summary>
        private CancellationTokenSource _token;

        /// <summary>
        /// Runs once, before any instance exists.
        /// </summary>
        static Mosquitto()
        {
            MessageCallback = OnMessageCallback;
            SubscribeCallback = OnSubscribeCallback;
            UnsubscribeCallback = OnUnsubscribeCallback;
            PublishCallback = OnPublishCallback;
            DisconnectCallback = OnDisconnectCallback;
            ConnectCallback = OnConnectCallback;
            LogCallback = OnLogCallback;
        }

        public Mosquitto(string id, bool clean)
        {
            // The first live instance initialises the library, so mosquitto_lib_init precedes its
            // mosquitto_new, also after the last one cleaned it up.
            if (Interlocked.Increment(ref _libraryRefCounter) == 1)
            {
                libmosquitto.mosquitto_lib_init();
            }

            _this = GCHandle.Alloc(this, GCHandleType.Normal);
            // The handle's pointer becomes the library's user value, which comes back as the
            // cookie in each callback set below.
            var ptr = GCHandle.ToIntPtr(_this);
            _handle = libmosquitto.mosquitto_new(id, clean, ptr);

            // The log callback is not set here; only InitialiseLog sets it.
            libmosquitto.mosquitto_connect_callback_set(_handle, ConnectCallback);
            libmosquitto.mosquitto_disconnect_callback_set(_handle, DisconnectCallback);
            libmosquitto.mosquitto_unsubscribe_callback_set(_handle, UnsubscribeCallback);
            libmosquitto.mosquitto_publish_callback_set(_handle, PublishCallback);
            libmosquitto.mosquitto_subscribe_callback_set(_handle, SubscribeCallback);
            libmosquitto.mosquitto_message_callback_set(_handle, MessageCallback);

            _token = new CancellationTokenSource();
            // Created but not started. Stop sees status Created and does nothing, and Start
            // replaces it with a running task.
            _task = new Task(Loop, _token.Token, TaskCreationOptions.LongRunning);
        }

        private void Loop()
        {
            // Reads the _token field on each pass rather than a captured token, so the loop
            // follows whichever source Start installed.
            while (!_token.IsCancellationRequested)
            {
                // Sleeps up to 100 ms but wakes at once on cancellation. Poll still runs that one
                // last time before the loop condition ends the loop.
                _token.Token.WaitHandle.WaitOne(100);
                Poll();
            }
        }

        private void Poll()
        {
            // A negative timeout leaves the wait inside mosquitto_loop to the library's default.
            // The int result becomes a ReturnCode through its implicit conversion.
            var rt = (ReturnCode) libmosquitto.mosquitto_loop(_handle, -1, 1);
            // NoConnection is not treated as a failure, so before Connect the loop just idles.
            if (rt != ReturnCode.Code.Success && rt != ReturnCode.Code.NoConnection)
            {
                Console.WriteLine("mqtt error - " + rt);

                if (Reconnect() != ReturnCode.Code.Success)
                {
                    // OnError receives the code from mosquitto_loop, not the one from Reconnect. A
                    // failure that persists raises OnError again on each pass, about 100 ms apart.
                    _onError(this, rt);
                }
                else
                {
                    // With a clean session the broker keeps no subscriptions across connections,
                    // so the recorded ones are sent again.
                    Resubscribe();
                }
            }
        }

        public void Start()
        {
            // Stop must end a running loop first, because that loop still reads _token, which the
            // next line disposes.
            Stop();
            _token.Dispose();
            _token = new CancellationTokenSource();
            // The new task gets no token; Loop ends through the _token field instead.
            _task = Task.Factory.StartNew(Loop, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Each delegate field starts as a no-op. The add and remove accessors only combine with it
        /// or remove from it, so the callbacks invoke these fields without a null check.
        /// </summary>
        private Action<IMosquitto, ushort, byte[]> _onSubscribe = (mqtt, mid, qos) =>
        {
        };
        private Action<IMosquitto, Message> _onMessage = (mqtt, message) =>
        {
        };
        private Action<IMosquitto, ushort> _onUnsubscribe = (mqtt, mid) =>
        {
        };
        private Action<IMosquitto, ConnectionResult> _onConnection = (c, rc) =>
        {
        };
        private Action<IMosquitto, ReturnCode> _onDisconnect = (c, rc) =>
        {
        };
        private Action<IMosquitto, ReturnCode> _onError = (c, rc) =>
        {
        };
        private Action<IMosquitto, ushort> _onPublished = (mqtt, mid) =>
        {
        };

        /// <summary>
        /// Lock-free add: read the delegate, build the combined one, and swap it in with
        /// CompareExchange only if the field still holds what was read. If another thread changed
        /// it in between, the loop retries with the newer value. The remove accessor and the other
        /// events repeat this pattern. OnSubscribeCallback raises this event with the message id
        /// and one granted QoS byte per topic.
        /// </summary>
        public event Action<IMosquitto, ushort, byte[]> OnSubscribe
        {
            add
            {
                var init = _onSubscribe;
                Action<IMosquitto, ushort, byte[]> cur;
                do
                {
                    cur = init;
                    var next = (Action<IMosquitto, ushort, byte[]>) Delegate.Combine(cur, value);
                    init = Interlocked.CompareExchange(ref _onSubscribe, next, cur);
                } while (init != cur);
            }
            remove
            {
                var init = _onSubscribe;
                Action<IMosquitto, ushort, byte[]> cur;
                do
                {
                    cur = init;
                    var next = (Action<IMosquitto, ushort, byte[]>) Delegate.Remove(cur, value);
                    init = Interlocked.CompareExchange(ref _onSubscribe, next, cur);
                } while (init != cur);
            }
        }

        /// <summary>
        /// Raised from OnMessageCallback, which swallows exceptions thrown by handlers.
        /// </summary>
        public event Action<IMosquitto, Message> OnMessage
        {
            add
            {
                var init = _onMessage;
                Action<IMosquitto, Message> cur;
                do
                {
                    cur = init;
                    var next = (Action<IMosquitto, Message>) Delegate.Combine(cur, value);
                    init = Interlocked.CompareExchange(ref _onMessage, next, cur);
                } while (init != cur);
            }
            remove
            {
                var init = _onMessage;
                Action<IMosquitto, Message> cur;
                do
                {
                    cur = init;
                    var next = (Action<IMosquitto, Message>) Delegate.Remove(cur, value);
                    init = Interlocked.CompareExchange(ref _onMessage, next, cur);
                } while (init != cur);
            }
        }

        /// <summary>
        /// Raised from OnUnsubscribeCallback with the message id the library reports.
        /// </summary>
        public event Action<IMosquitto, ushort> OnUnsubscribe
        {
            add
            {
                var init = _onUnsubscribe;
                Action<IMosquitto, ushort> cur;
                do
                {
                    cur = init;
                    var next = (Action<IMosquitto, ushort>) Delegate.Combine(cur, value);
                    init = Interlocked.CompareExchange(ref _onUnsubscribe, next, cur);
                } while (init != cur);
            }
            remove
            {
                var init = _onUnsubscribe;
                Action<IMosquitto, ushort> cur;
                do
                {
                    cur = init;
                    var next = (Action<IMosquitto, ushort>) Delegate.Remove(cur, value);
                    init = Interlocked.CompareExchange(ref _onUnsubscribe, next, cur);
                } while (init != cur);
            }
        }

        /// <summary>
        /// Raised from OnConnectCallback with the native result cast to ConnectionResult.
        /// </summary>
        public event Action<IMosquitto, ConnectionResult> OnConnection
        {
            add
            {
                var init = _onConnection;
                Action<IMosquitto, ConnectionResult> cur;
                do
                {
                    cur = init;
                    var next = (Action<IMosquitto, ConnectionResult>) Delegate.Combine(cur, value);
                    init = Interlocked.CompareExchange(ref _onConnection, next, cur);
                } while (init != cur);
            }
            remove
            {
                var init = _onConnection;
                Action<IMosquitto, ConnectionResult> cur;
                do
                {
                    cur = init;
                    var next = (Action<IMosquitto, ConnectionResult>) Delegate.Remove(cur, value);
                    init = Interlocked.CompareExchange(ref _onConnection, next, cur);
                } while (init != cur);
            }
        }

        /// <summary>
        /// Raised from OnDisconnectCallback; the observable from Subscribe completes on it.
        /// </summary>
        public event Action<IMosquitto, ReturnCode> OnDisconnect
        {
            add
            {
                var init = _onDisconnect;
                Action<IMosquitto, ReturnCode> cur;
                do
                {
                    cur = init;
                    var next = (Action<IMosquitto, ReturnCode>) Delegate.Combine(cur, value);
                    init = Interlocked.CompareExchange(ref _onDisconnect, next, cur);
                } while (init != cur);
            }
            remove
            {
                var init = _onDisconnect;
                Action<IMosquitto, ReturnCode> cur;
                do
                {
                    cur = init;
                    var next = (Action<IMosquitto, ReturnCode>) Delegate.Remove(cur, value);
                    init = Interlocked.CompareExchange(ref _onDisconnect, next, cur);
                } while (init != cur);
            }
        }

        /// <summary>
        /// Raised only from Poll, after a loop failure whose reconnect also failed. The observable
        /// from Subscribe errors on it.
        /// </summary>
        public event Action<IMosquitto, ReturnCode> OnError
        {
            add
            {
                var init = _onError;
                Action<IMosquitto, ReturnCode> cur;
                do
                {
                    cur = init;
                    var next = (Action<IMosquitto, ReturnCode>) Delegate.Combine(cur, value);
                    init = Interlocked.CompareExchange(ref _onError, next, cur);
                } while (init != cur);
            }
            remove
            {
                var init = _onError;
                Action<IMosquitto, ReturnCode> cur;
                do
                {
                    cur = init;
                    var next = (Action<IMosquitto, ReturnCode>) Delegate.Remove(cur, value);
                    init = Interlocked.CompareExchange(ref _onError, next, cur);
                } while (init != cur);
            }
        }

        public string Version
        {
            get
            {
                int major;
                int minor;
                int revision;
                // Asks the linked native library, not this wrapper, and formats the result as
                // major.minor.revision.
                libmosquitto.mosquitto_lib_version(out major, out minor, out revision);
                return string.Format("{0}.{1}.{2}", major, minor, revision);
            }
        }

        /// <summary>
        /// Log lines whose level is among the priorities are written to the destination streams.
        /// </summary>
        public ReturnCode InitialiseLog(LogPriority priorities, LogDestination destination)
        {
            // The filter is stored before the callback is registered, so even the first log line
            // is filtered. The method itself reports Success in every case.
            _logPriorities = priorities;
            _logDestination = destination;
            libmosquitto.mosquitto_log_callback_set(_handle, LogCallback);
            return ReturnCode.Code.Success;
        }

        /// <summary>
        /// With will false the will is cleared and the other arguments are ignored.
        /// </summary>
        public ReturnCode SetWill(bool will, string topic, uint payloadlen, byte[] payload, Qos qos, bool retain)
        {
            if (!will)
            {
                return libmosquitto.mosquitto_will_clear(_handle);
            }
            return libmosquitto.mosquitto_will_set(_handle, topic, payloadlen, payload, (int) qos,
                                                   retain);
        }

        public ReturnCode SetUserNamePassword(string username, string password)
        {
            return libmosquitto.mosquitto_username_pw_set(_handle, username, password);
        }

        public ReturnCode Connect(string host, int port, int keepalive)
        {
            // Native connect that blocks the caller. Traffic after it is handled by mosquitto_loop
            // in the loop task that Start runs.
            return libmosquitto.mosquitto_connect(_handle, host, port, keepalive);
        }

        public void ConnectAsync(string host, int port, int keepalive, Action<ReturnCode> callback)
        {
            // Runs Connect on a task and hands its result to callback in a continuation once it
            // finishes.
            Task
                .Factory
                .StartNew(() => Connect(host, port, keepalive))
                .ContinueWith(t => callback(t.Result));
        }

        public ReturnCode Reconnect()
        {
            // Reconnects with the settings of the previous connect. Poll relies on it after a loop
            // failure.
            return libmosquitto.mosquitto_reconnect(_handle);
        }

        public ReturnCode Disconnect()
        {
            return libmosquitto.mosquitto_disconnect(_handle);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public event Action<IMosquitto, ushort> OnPublished
        {
            add
            {
                var init = _onPublished;
                Action<IMosquitto, ushort> cur;
                do
                {
                    cur = init;
                    var next = (Action<IMosquitto, ushort>) Delegate.Combine(cur, value);
                    init = Interlocked.CompareExchange(ref _onPublished, next, cur);
                } while (init != cur);
            }
            remove
            {
                var init = _onPublished;
                Action<IMosquitto, ushort> cur;
                do
                {
                    cur = init;
                    var next = (Action<IMosquitto, ushort>) Delegate.Remove(cur, value);
                    init = Interlocked.CompareExchange(ref _onPublished, next, cur);
                } while (init != cur);
            }
        }

        public ReturnCode Publish(ref ushort mid, string topic, byte[] payload, Qos qos, bool retain)
        {
            // The length sent is the array's full length. mid receives the message id the library
            // assigns, which OnPublished later reports.
            return
                libmosquitto.mosquitto_publish(_handle, ref mid, topic, (uint) payload.Length, payload, (int) qos,
                                               retain);
        }

        public ReturnCode Subscribe(ref ushort mid, string topic, Qos qos)
        {
            var rt = (ReturnCode) libmosquitto.mosquitto_subscribe(_handle, ref mid, topic, (int) qos);
            lock (_subscriptions)
            {
                // The topic is recorded whatever rt is, and a repeated topic keeps its first QoS.
                // The check also lets Resubscribe call this method while enumerating the
                // dictionary: the key is always present then, so Add never changes the collection
                // mid-enumeration.
                if (!_subscriptions.ContainsKey(topic))
                {
                    _subscriptions.Add(topic, qos);
                }
            }
            return rt;
        }

        public ReturnCode Unsubscribe(ref ushort mid, string sub)
        {
            var rt = (ReturnCode) libmosquitto.mosquitto_unsubscribe(_handle, ref mid, sub);
            lock (_subscriptions)
            {
                // Removing a topic that was never recorded does nothing.
                _subscriptions.Remove(sub);
            }
            return rt;
        }

        public IDisposable Subscribe(string topic, Qos qos, Action<Message> subscribe, Func<Message, bool> where)
        {
            // where filters messages before subscribe sees them; the returned IDisposable detaches
            // both.
            var mq = Subscribe(topic, qos).Where(where);
            return mq.Subscribe(subscribe);
        }

        public IDisposable Subscribe(string topic, Qos qos, Action<Message> subscribe)
        {
            var mq = Subscribe(topic, qos);
            return mq.Subscribe(subscribe);
        }

        public IObservable<Message> Subscribe(string topic, Qos qos)
        {
            // The message id of this subscribe is not returned to the caller.
            ushort mid = 0;
            var rt = Subscribe(ref mid, topic, qos);
            if (rt == ReturnCode.Code.Success)
            {
                // The observable is created once and returned by every later successful call. So
                // it carries every message the client receives, whatever topic was passed here.
                return _observable ?? (_observable = Observable
                                                         .Create<Message>(o =>
                                                         {
                                                             // Each Rx subscriber attaches its own three
                                                             // handlers. Disposing its subscription runs the
                                                             // returned action, which detaches them again.
                                                             Action<IMosquitto, Message> handler = (mosquitto, m) =>
                                                             {
                                                                 o.OnNext(m);
                                                             };
                                                             Action<IMosquitto, ReturnCode> disconnect = (mosq, rc) =>
                                                             {
                                                                 // Completes that subscriber's sequence, which ends
                                                                 // its messages; later messages need a new
                                                                 // subscription.
                                                                 o.OnCompleted();
                                                             };
                                                             Action<IMosquitto, ReturnCode> error = (mosq, rc) =>
                                                                                                    o.OnError(
                                                                                                              new
                                                                                                              MosquittoException(
                                                                                                                                 rc));
                                                             OnError += error;
                                                             OnDisconnect += disconnect;
                                                             OnMessage += handler;
                                                             return () =>
                                                                 {
                                                                     OnMessage -= handler;
                                                                     OnError -= error;
                                                                     OnDisconnect -= disconnect;
                                                                 };
                                                         }));
            }
            // Reached only when the native subscribe failed. The topic has already been recorded
            // for Resubscribe.
            throw new MosquittoException(rt);
        }

        private static void OnConnectCallback(IntPtr mosquitto, IntPtr cookie, int rc)
        {
            // Turns the cookie back into the instance; the null check skips a callback that has no
            // live target.
            var instance = Convert(cookie);
            if (instance != null)
            {
                instance._onConnection(instance, (ConnectionResult) rc);
            }
        }

        private static void OnDisconnectCallback(IntPtr mosquitto, IntPtr cookie, int rc)
        {
            var instance = Convert(cookie);
            if (instance != null)
            {
                instance._onDisconnect(instance, rc);
            }
        }

        private static void OnUnsubscribeCallback(IntPtr mosquitto, IntPtr cookie, ushort mid)
        {
            var instance = Convert(cookie);
            if (instance != null)
            {
                instance._onUnsubscribe(instance, mid);
            }
        }

        private static void OnPublishCallback(IntPtr mosquitto, IntPtr cookie, ushort mid)
        {
            var instance = Convert(cookie);
            if (instance != null)
            {
                instance._onPublished(instance, mid);
            }
        }

        /// <summary>
        /// grantedQos points at qosCount native ints, one for each topic of the subscribe.
        /// </summary>
        private static void OnSubscribeCallback(IntPtr mosquitto, IntPtr cookie, ushort mid, int qosCount,
                                                IntPtr grantedQos)
        {
            var instance = Convert(cookie);
            if (instance != null)
            {
                // With qosCount 2 and native values 1 and 0, the handlers receive the bytes {1,
                // 0}.
                var granted = new int[qosCount];
                Marshal.Copy(grantedQos, granted, 0, qosCount);
                instance._onSubscribe(instance, mid, granted.Select(q => (byte) q).ToArray());
            }
        }

        private static void OnLogCallback(IntPtr mosquitto, IntPtr cookie, int level, IntPtr str)
        {
            var instance = Convert(cookie);
            // level is tested as a bit against the priority mask. With a mask of 0x06, level 0x04
            // is logged and level 0x08 is dropped.
            if (instance != null && ((int) instance._logPriorities & level) != 0)
            {
                // The text is copied as an ANSI string and written to standard output, standard
                // error, or both, as the destination flags say.
                var line = Marshal.PtrToStringAnsi(str);
                if ((instance._logDestination & LogDestination.MosqLogStdout) != 0)
                {
                    Console.Out.WriteLine(line);
                }
                if ((instance._logDestination & LogDestination.MosqLogStderr) != 0)
                {
                    Console.Error.WriteLine(line);
                }
            }
        }

        private static void OnMessageCallback(IntPtr mosquitto, IntPtr cookie, IntPtr message)
        {
            var instance = Convert(cookie);
            if (instance != null)
            {
                var converted = ToMessage(message);
                try
                {
                    // Handler exceptions are swallowed here so that none propagates out of a
                    // callback invoked by native code.
                    instance._onMessage(instance, converted);
                }
                catch
                {
                }
            }
        }

        private static Message ToMessage(IntPtr message)
        {
            // Copies the native message struct into a managed one. The payload is then copied into
            // a new array, so the Message does not point into native memory.
            var m = (_Message) Marshal.PtrToStructure(message, typeof (_Message));
            var converted = new Message
                                {
                                    Mid = m.mid,
                                    Qos = (Qos) m.qos,
                                    Retain = m.retain,
                                    Topic = m.topic,
                                    Payload = new byte[m.payloadlen],
                                };
            // An empty payload comes as a null pointer, with nothing to copy.
            if (m.payloadlen > 0)
            {
                Marshal.Copy(m.payload, converted.Payload, 0, (int) m.payloadlen);
            }
            return converted;
        }

        private static Mosquitto Convert(IntPtr cookie)
        {
            // The cookie is the pointer from the GCHandle allocated in the constructor.
            return (Mosquitto) GCHandle.FromIntPtr(cookie).Target;
        }

        ~Mosquitto()
        {
            // With disposing false, managed objects are left alone because they may already have
            // been finalised.
            Dispose(false);
        }

        /// <summary>
        /// Runs at most once. The token and a finished task are disposed only on an explicit Dispose,
        /// not from the finalizer; a task that Start never ran cannot be disposed. The GCHandle is
        /// freed and the native handle destroyed on either path.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                Stop();
                if (disposing)
                {
                    _token.Dispose();
                    if (_task.IsCompleted)
                    {
                        _task.Dispose();
                    }
                }
                // Stop has already ended the loop, so no mosquitto_loop call uses the handle while
                // it is destroyed.
                _this.Free();
                libmosquitto.mosquitto_destroy(_handle);
                if (Interlocked.Decrement(ref _libraryRefCounter) == 0)
                {
                    libmosquitto.mosquitto_lib_cleanup();
                }
            }
            _disposed = true;
        }

        /// <summary>
        /// Replays every stored topic with its stored QoS. Message ids from the replay are
        /// discarded. This runs on the loop thread, so the list is locked against the caller's
        /// Subscribe and Unsubscribe.
        /// </summary>
        private void Resubscribe()
        {
            ushort mid;
            lock (_subscriptions)
            {
                foreach (var sub in _subscriptions)
                {
                    mid = 0;
                    // Subscribe takes the same lock again. Monitor locks are reentrant, so this
                    // thread passes through without deadlocking.
                    Subscribe(ref mid, sub.Key, sub.Value);
                }
            }
        }

        /// <summary>
        /// Only a started task that has not finished is cancelled and awaited, also one still
        /// waiting to run. Because it waits for the loop task, it must not be called from a
        /// callback running on the loop thread.
        /// </summary>
        private void Stop()
        {
            // Task.Wait on an unstarted task blocks until the task is started, so the Created case
            // is skipped.
            if (_task.Status != TaskStatus.Created && !_task.IsCompleted)
            {
                _token.Cancel();
                _task.Wait();
            }
        }
    }
}
