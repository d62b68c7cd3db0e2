/*
 * Exercises the Mosquitto wrapper against live brokers. Most tests share the collection broker,
 * while two start their own, one to check passwords and one to stop it while a client is
 * connected. The helpers build connected clients, publish ASCII payloads and collect received
 * messages as topic=payload strings. Callbacks arrive asynchronously, so every check polls with
 * Wait.Until instead of asserting at once. Each client uses a distinct id so that clients on the
 * shared broker do not replace one another.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace mosquitto.net.tests
{
    [Collection("broker")]
    public class MosquittoTests
    {
        private readonly Broker _broker;

        public MosquittoTests(Broker broker)
        {
            _broker = broker;
        }

        /// <summary>
        /// Handlers added in before are attached ahead of Connect, so they see the first connection
        /// result. The helper returns only once OnConnection has reported Success, and fails the
        /// test once Wait.Until's ten-second deadline passes without it.
        /// </summary>
        private static Mosquitto Connected(string id, int port, Action<Mosquitto> before = null)
        {
            var mqtt = new Mosquitto(id, true);
            var connected = false;
            mqtt.OnConnection += (m, rc) => connected = rc == ConnectionResult.Success;
            if (before != null) before(mqtt);
            Assert.True(mqtt.Connect("localhost", port, 60));
            mqtt.Start();
            Assert.True(Wait.Until(() => connected), id + " is not connected");
            return mqtt;
        }

        private static void Publish(IMosquitto mqtt, string topic, string payload, Qos qos = Qos.Once, bool retain = false)
        {
            // The message id that Publish fills in is dropped here; a test that needs it calls
            // Publish directly.
            ushort mid = 0;
            Assert.True(mqtt.Publish(ref mid, topic, Encoding.ASCII.GetBytes(payload), qos, retain));
        }

        private static List<string> Received(IMosquitto mqtt)
        {
            var received = new List<string>();
            // Only messages delivered after this call are recorded, so it is called before
            // subscribing. An empty payload gives just the topic and "=".
            mqtt.OnMessage += (m, message) => { lock (received) received.Add(message.Topic + "=" + Message.ToAscii(message.Payload)); };
            return received;
        }

        private static Func<bool> Has(List<string> received, string item)
        {
            return () => { lock (received) return received.Contains(item); };
        }

        [Fact]
        public void ConnectSucceedsAgainstTheLoadedLibrary()
        {
            var results = new List<ConnectionResult>();
            // The extra handler is attached before Connect, so results holds exactly the result of
            // this one connection, which Assert.Single checks.
            using (var mqtt = Connected("lib-connect", _broker.Port, m => m.OnConnection += (c, rc) => results.Add(rc)))
            {
                Assert.Equal(ConnectionResult.Success, Assert.Single(results));
                Assert.Equal("2.0.11", mqtt.Version);
            }
        }

        [Fact]
        public void SubscribedMessagesReachTheCallbacks()
        {
            using (var subscriber = Connected("lib-sub", _broker.Port))
            using (var publisher = Connected("lib-pub", _broker.Port))
            {
                var messages = new List<Message>();
                subscriber.OnMessage += (m, message) => { lock (messages) messages.Add(message); };
                var acknowledged = new List<string>();
                // Each SUBACK is stored as mid and the granted QoS list. A single subscription at
                // Confirmation is granted 1, so a subscribe with mid 7 is stored as "7:1".
                subscriber.OnSubscribe += (m, ackMid, granted) => acknowledged.Add(ackMid + ":" + string.Join(",", granted));
                ushort mid = 0;
                Assert.True(subscriber.Subscribe(ref mid, "lib/sub", Qos.Confirmation));
                // The lambda reads mid after Subscribe has filled it through ref, so it waits for
                // the acknowledgement of this very request.
                Assert.True(Wait.Until(() => acknowledged.Contains(mid + ":1")), string.Join(" ", acknowledged));

                var published = new List<ushort>();
                publisher.OnPublished += (m, pubMid) => published.Add(pubMid);
                ushort pubMid1 = 0;
                Assert.True(publisher.Publish(ref pubMid1, "lib/sub", Encoding.ASCII.GetBytes("one"), Qos.Confirmation, false));
                Publish(publisher, "lib/sub", "two");
                Publish(publisher, "lib/sub", "");
                Assert.True(Wait.Until(() => { lock (messages) return messages.Count == 3; }));
                Assert.True(Wait.Until(() => published.Contains(pubMid1)));
                // Each message is joined as topic, ASCII payload, delivered Qos and Retain. The
                // second message was published at Once, so it arrives at Once even though the
                // subscription allows Confirmation. The empty third payload leaves two spaces
                // between the topic and Once.
                Assert.Equal(new[] {"lib/sub one Confirmation False", "lib/sub two Once False", "lib/sub  Once False"},
                             messages.Select(m => string.Join(" ", m.Topic, Message.ToAscii(m.Payload), m.Qos, m.Retain)));

                // The message is retained, so the broker keeps it and delivers it with Retain set
                // to a client that subscribes later.
                Publish(publisher, "lib/retained", "kept", Qos.Confirmation, true);
                using (var late = Connected("lib-late", _broker.Port))
                {
                    var retained = new List<Message>();
                    late.OnMessage += (m, message) => retained.Add(message);
                    // The mid from the first subscription is simply overwritten by this request.
                    Assert.True(late.Subscribe(ref mid, "lib/retained", Qos.Once));
                    Assert.True(Wait.Until(() => retained.Count == 1));
                    Assert.True(retained[0].Retain);
                    Assert.Equal("kept", Message.ToAscii(retained[0].Payload));
                }
            }
        }

        [Fact]
        public void ObservableSubscriptionsDeliverWhatMatchesUntilDisposed()
        {
            using (var subscriber = Connected("lib-obs", _broker.Port))
            using (var publisher = Connected("lib-obs-pub", _broker.Port))
            {
                var all = new List<string>();
                var filtered = new List<string>();
                // The observable from this call gets every message the client receives, not only
                // obs/a, which is why all ends up holding obs/b twice. The overload with a
                // predicate hands on only the messages that match it.
                subscriber.Subscribe("obs/a", Qos.Once).Subscribe(m => { lock (all) all.Add(m.Topic); });
                var where = subscriber.Subscribe("obs/b", Qos.Once, m => { lock (filtered) filtered.Add(m.Topic); },
                                                 m => m.Topic == "obs/b");
                // No client subscribes to obs/c, so the broker never delivers it and neither list
                // records it.
                Publish(publisher, "obs/c", "not subscribed");
                Publish(publisher, "obs/a", "1");
                Publish(publisher, "obs/b", "2");
                Assert.True(Wait.Until(() => { lock (all) return all.Count == 2; }));
                where.Dispose();
                Publish(publisher, "obs/b", "3");
                Assert.True(Wait.Until(() => { lock (all) return all.Count == 3; }));
                Assert.Equal(new[] {"obs/a", "obs/b", "obs/b"}, all);
                Assert.Equal(new[] {"obs/b"}, filtered);
            }
        }

        [Fact]
        public void UnsubscribeStopsTheDelivery()
        {
            using (var subscriber = Connected("lib-unsub", _broker.Port))
            using (var publisher = Connected("lib-unsub-pub", _broker.Port))
            {
                var received = Received(subscriber);
                var unsubscribed = new List<ushort>();
                subscriber.OnUnsubscribe += (m, mid) => unsubscribed.Add(mid);
                subscriber.Subscribe("unsub/a", Qos.Once);
                subscriber.Subscribe("unsub/b", Qos.Once);
                ushort unsubscribeMid = 0;
                Assert.True(subscriber.Unsubscribe(ref unsubscribeMid, "unsub/a"));
                // Publishing only after the UNSUBACK makes sure the broker has already dropped
                // unsub/a, so gone is not delivered.
                Assert.True(Wait.Until(() => unsubscribed.Contains(unsubscribeMid)));
                Publish(publisher, "unsub/a", "gone");
                Publish(publisher, "unsub/b", "last");
                Assert.True(Wait.Until(Has(received, "unsub/b=last")));
                Assert.Equal(new[] {"unsub/b=last"}, received);
            }
        }

        [Fact]
        public void DisconnectAndDispose()
        {
            var disconnected = false;
            var mqtt = Connected("lib-disconnect", _broker.Port);
            mqtt.OnDisconnect += (m, rc) => disconnected = rc == ReturnCode.Code.Success;
            // Disconnect returns a ReturnCode, which counts as true here for Success.
            Assert.True(mqtt.Disconnect());
            Assert.True(Wait.Until(() => disconnected));
            // Disposing a disconnected client and disposing one that never connected are both
            // expected to finish without throwing.
            mqtt.Dispose();
            new Mosquitto("lib-never-started", true).Dispose();
        }

        [Fact]
        public void ErrorsAreReturnedOrThrownAsMosquittoCodes()
        {
            // FreePort has already stopped its listener, so the connect is refused. The refusal
            // comes back as ErrorNo with LastError set, and its text is the system's "Connection
            // refused".
            var closedPort = Broker.FreePort();
            using (var mqtt = new Mosquitto("lib-refused", true))
            {
                var rc = mqtt.Connect("127.0.0.1", closedPort, 60);
                Assert.Equal(ReturnCode.Code.ErrorNo, rc.Value);
                Assert.True(rc.LastError);
                Assert.Equal("Connection refused", rc.ToString());
                // The Subscribe overload without a message id throws MosquittoException with the
                // code instead of returning it.
                var e = Assert.Throws<MosquittoException>(() => mqtt.Subscribe("never", Qos.Once));
                Assert.Equal(ReturnCode.Code.NoConnection, e.Rc.Value);
            }
        }

        [Fact]
        public void ConnectAsyncCallsBackWithTheResult()
        {
            using (var mqtt = new Mosquitto("lib-async", true))
            {
                ReturnCode result = null;
                // The callback sets result from another thread, so the test polls until it is no
                // longer null.
                mqtt.ConnectAsync("localhost", _broker.Port, 60, rc => result = rc);
                Assert.True(Wait.Until(() => result != null));
                Assert.Equal(ReturnCode.Code.Success, result.Value);
            }
        }

        [Fact]
        public void TheBrokerChecksUserNameAndPassword()
        {
            var passwords = Broker.TempFile(".pw");
            // The -c flag creates the password file and -b takes the user and password from the
            // command line.
            Process.Start("mosquitto_passwd", "-c -b " + passwords + " user secret").WaitForExit();
            // These config lines follow the listener line that Broker writes, so this broker
            // refuses anonymous clients and checks each user against the file.
            using (var broker = new Broker("allow_anonymous false\npassword_file " + passwords + "\n"))
            {
                // A correct password must reach Success through the helper. A wrong one is
                // expected to show up as NotAuthorized in OnConnection, not as a false return from
                // Connect.
                Connected("lib-user", broker.Port, m => m.SetUserNamePassword("user", "secret")).Dispose();
                using (var refused = new Mosquitto("lib-bad-user", true))
                {
                    var results = new List<ConnectionResult>();
                    refused.OnConnection += (m, rc) => results.Add(rc);
                    refused.SetUserNamePassword("user", "wrong");
                    refused.Connect("localhost", broker.Port, 60);
                    refused.Start();
                    Assert.True(Wait.Until(() => results.Contains(ConnectionResult.NotAuthorized)));
                }
            }
            // The file is deleted only after the broker's process has been killed by Dispose.
            File.Delete(passwords);
        }

        [Fact]
        public void TheWillIsSentWhenTheClientGoesAway()
        {
            using (var watcher = Connected("lib-watcher", _broker.Port))
            {
                var received = Received(watcher);
                watcher.Subscribe("will/+", Qos.Once);
                // A will set and then cleared with false before connecting must leave no will, so
                // only lib-willing's will is expected.
                var cleared = Connected("lib-cleared", _broker.Port, m =>
                    {
                        m.SetWill(true, "will/cleared", 4, Encoding.ASCII.GetBytes("gone"), Qos.Once, false);
                        m.SetWill(false, null, 0, null, Qos.Once, false);
                    });
                var willing = Connected("lib-willing", _broker.Port,
                                        m => m.SetWill(true, "will/willing", 4, Encoding.ASCII.GetBytes("gone"), Qos.Once, false));
                // The will is expected right after Dispose, and brokers send a will only when a
                // client ends without a normal DISCONNECT.
                cleared.Dispose();
                willing.Dispose();
                Assert.True(Wait.Until(Has(received, "will/willing=gone")));
                Assert.Equal(new[] {"will/willing=gone"}, received);
            }
        }

        [Fact]
        public void LogLinesOfTheChosenPriorityReachTheChosenStream()
        {
            // Log lines are expected on Console.Out or Console.Error, so both are captured in
            // StringWriters and restored in finally even when a connect fails.
            var stdout = Console.Out;
            var stderr = Console.Error;
            var outText = new StringWriter();
            var errorText = new StringWriter();
            Console.SetOut(outText);
            Console.SetError(errorText);
            try
            {
                Connected("lib-log-out", _broker.Port, m => m.InitialiseLog(LogPriority.Debug, LogDestination.MosqLogStdout)).Dispose();
                Connected("lib-log-err", _broker.Port, m => m.InitialiseLog(LogPriority.All, LogDestination.MosqLogStderr)).Dispose();
                Connected("lib-log-none", _broker.Port, m => m.InitialiseLog(LogPriority.All, LogDestination.MosqLogNone)).Dispose();
                // With priority Error only, the debug line about sending CONNECT must not appear
                // for lib-log-error.
                Connected("lib-log-error", _broker.Port, m => m.InitialiseLog(LogPriority.Error, LogDestination.MosqLogStdout)).Dispose();
            }
            finally
            {
                Console.SetOut(stdout);
                Console.SetError(stderr);
            }
            Assert.Contains("lib-log-out sending CONNECT", outText.ToString());
            Assert.Contains("lib-log-err sending CONNECT", errorText.ToString());
            Assert.DoesNotContain("lib-log-err", outText.ToString());
            Assert.DoesNotContain("lib-log-out", errorText.ToString());
            // The concatenation searches both captured texts at once.
            Assert.DoesNotContain("lib-log-none", outText + errorText.ToString());
            Assert.DoesNotContain("lib-log-error", outText.ToString());
        }

        [Fact]
        public void TheBrokerGoingAwayIsReported()
        {
            // This test uses its own broker, so stopping it leaves the shared one running. The
            // using disposes the client after its broker is gone.
            var broker = new Broker();
            using (var mqtt = Connected("lib-lost", broker.Port))
            {
                var disconnected = false;
                var errors = new List<ReturnCode>();
                mqtt.OnDisconnect += (m, rc) => disconnected = true;
                mqtt.OnError += (m, rc) => { lock (errors) errors.Add(rc); };
                broker.Dispose();
                Assert.True(Wait.Until(() => disconnected));
                // The Code converts to a ReturnCode, and Contains matches it by value, as the unit
                // tests' Equal on two ReturnCodes does.
                Assert.True(Wait.Until(() => { lock (errors) return errors.Contains(ReturnCode.Code.ConnectionLost); }));
            }
        }
    }
}
