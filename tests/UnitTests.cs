/*
 * Tests three pieces that need no broker. Arguments turns a subscribe URI into connection
 * settings, ReturnCode converts and compares with ints and codes, and ActiveObject runs queued
 * actions one at a time on its own worker. xUnit builds a new class instance for each test, so
 * each ActiveObject test gets its own started worker.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace mosquitto.net.tests
{
    public class ArgumentsTests
    {
        [Fact]
        public void TheUriGivesHostPortTopicAndTheDefaults()
        {
            // The number passed with the URI becomes the suffix of the default id, giving
            // mosq_sub_42.
            var arguments = new Arguments(new Uri("mqtt://broker.example:1884/a/b"), 42);
            Assert.Equal("broker.example", arguments.Host);
            Assert.Equal(1884, arguments.Port);
            Assert.Equal("a/b", arguments.Topic);
            Assert.Equal("mosq_sub_42", arguments.Id);
            Assert.Equal(Arguments.DefaultKeepAlive, arguments.KeepAlive);
            Assert.Equal(Qos.Once, arguments.Qos);
            Assert.False(arguments.Debug);
            Assert.True(arguments.Clean);
            Assert.Null(arguments.Username);
            // A URI without a port takes DefaultPort.
            Assert.Equal(Arguments.DefaultPort, new Arguments(new Uri("mqtt://h/t"), 42).Port);
        }

        [Fact]
        public void TheMultiLevelWildcardStaysInTheTopicBeforeTheQuery()
        {
            // In a URI, '#' starts the fragment, so here both the wildcard and ?qos=1 sit in the
            // fragment. The topic must still keep the #, and qos 1 must still give Confirmation.
            var arguments = new Arguments(new Uri("mqtt://h:1/a/#?qos=1"), 42);
            Assert.Equal("a/#", arguments.Topic);
            Assert.Equal(Qos.Confirmation, arguments.Qos);
        }

        [Fact]
        public void EachQueryKeySetsItsValue()
        {
            // Here qos=2 maps to Handshake, and the unknown key other is ignored without an error.
            var arguments = new Arguments(new Uri("mqtt://h:1/t?keepalive=30&username=u&password=p&qos=2&debug=true&clean=false&other=1"), 42);
            Assert.Equal(30, arguments.KeepAlive);
            Assert.Equal("u", arguments.Username);
            Assert.Equal("p", arguments.Password);
            Assert.Equal(Qos.Handshake, arguments.Qos);
            Assert.True(arguments.Debug);
            Assert.False(arguments.Clean);
        }

        [Fact]
        public void TheLaterOfIdAndPrefixWins()
        {
            // Keys are applied in query order. With id=x first, the later prefix=p rebuilds the id
            // as p joined to 42, giving p_42. With prefix first, the later id=x replaces it.
            Assert.Equal("p_42", new Arguments(new Uri("mqtt://h:1/t?id=x&prefix=p"), 42).Id);
            Assert.Equal("x", new Arguments(new Uri("mqtt://h:1/t?prefix=p&id=x"), 42).Id);
        }
    }

    public class ReturnCodeTests
    {
        [Fact]
        public void ConversionsAndComparisons()
        {
            // An int converts implicitly to a ReturnCode. Here 4 is NoConnection, which counts as
            // false, while Success counts as true.
            ReturnCode code = 4;
            Assert.Equal(ReturnCode.Code.NoConnection, code.Value);
            Assert.False(code);
            Assert.True((ReturnCode) ReturnCode.Code.Success);
            Assert.True(code == 4 && code == ReturnCode.Code.NoConnection);
            Assert.True(code != 5 && code != ReturnCode.Code.Success);
            Assert.Equal(new ReturnCode(ReturnCode.Code.NoConnection), code);
            Assert.False(code.LastError);
            ReturnCode none = null;
            // With a null ReturnCode, both == and != give false, so neither comparison can serve
            // as a null check.
            Assert.False(none == ReturnCode.Code.Success || none != ReturnCode.Code.Success);
            Assert.False(none == 0 || none != 0);
        }

        [Fact]
        public void TextComesFromTheDescriptions()
        {
            // ToString and Description both give the description text of the code.
            Assert.Equal("No connection", new ReturnCode(4).ToString());
            Assert.Equal("Not authorized", ConnectionResult.NotAuthorized.Description());
        }
    }

    public class ActiveObjectTests
    {
        private readonly ActiveObject _active = new ActiveObject("test");

        public ActiveObjectTests()
        {
            _active.Start();
        }

        [Fact]
        public void ActionsRunOneAtATimeInTheOrderQueued()
        {
            var order = new List<int>();
            var running = 0;
            var overlapped = false;
            var done = new ManualResetEventSlim();
            for (var i = 0; i < 20; i++)
            {
                var n = i;
                _active.Enqueue(() =>
                                    {
                                        // Overlapped is set if any action starts while another is
                                        // still running, and the 5 ms sleep widens the window for
                                        // catching that.
                                        overlapped |= Interlocked.Increment(ref running) > 1;
                                        Thread.Sleep(5);
                                        order.Add(n);
                                        Interlocked.Decrement(ref running);
                                    });
            }
            // done.Set is queued last, so when it fires, all 20 earlier actions have already run
            // in order.
            _active.Enqueue(done.Set);
            Assert.True(done.Wait(5000));
            Assert.False(overlapped);
            Assert.Equal(new[] {0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19}, order);
        }

        [Fact]
        public void ADelayedActionRunsAfterALaterUndelayedOne()
        {
            var order = new List<string>();
            var done = new ManualResetEventSlim();
            // The 200 ms delay is expected to put "delayed" after "now", even though it was queued
            // first.
            _active.Enqueue(() => { order.Add("delayed"); done.Set(); }, 200);
            _active.Enqueue(() => order.Add("now"));
            Assert.True(done.Wait(5000));
            Assert.Equal(new[] {"now", "delayed"}, order);
        }

        [Fact]
        public void TheCallbackRunsAfterAnActionThatThrows()
        {
            var called = new ManualResetEventSlim();
            // The second argument is a callback, and it must still run when the action throws.
            _active.Enqueue(() => { throw new InvalidOperationException(); }, called.Set);
            Assert.True(called.Wait(5000));
        }

        [Fact]
        public void StopEndsTheProcessing()
        {
            var before = false;
            var after = false;
            var first = new ManualResetEventSlim();
            _active.Enqueue(first.Set);
            Assert.True(first.Wait(5000));
            _active.Enqueue(() => { Thread.Sleep(200); before = true; });
            // Stop is expected to return only after the queued sleeping action has finished, so
            // before is already true. An action queued after Stop is not run within the next 300
            // ms.
            _active.Stop();
            Assert.True(before);
            _active.Enqueue(() => after = true);
            Thread.Sleep(300);
            Assert.False(after);
        }
    }
}
