/*
 * Runs the subscribe client executable under mono against the shared broker and checks what it
 * prints. With a URI it should connect, subscribe, print each message of its topic and end on a
 * key press; without an argument it should print nothing and exit with zero. An asynchronous
 * reader collects the output into a shared StringBuilder, and each wait polls that text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace mosquitto.net.tests
{
    [Collection("broker")]
    public class ClientTests
    {
        private static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                                                          "mosquitto.net.subscribe_client.exe");
        private readonly Broker _broker;

        public ClientTests(Broker broker)
        {
            _broker = broker;
        }

        private static Process Start(string file, string args, StringBuilder output)
        {
            var process = Process.Start(new ProcessStartInfo(file, args)
                                            {
                                                UseShellExecute = false,
                                                RedirectStandardInput = true,
                                                RedirectStandardOutput = true
                                            });
            // The handler runs on a reader thread while the test reads the same builder, so both
            // sides take its lock.
            process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            return process;
        }

        private static Func<bool> Printed(StringBuilder output, string text)
        {
            // The whole text is searched on each poll, so a line printed before the wait began
            // still counts.
            return () => { lock (output) return output.ToString().Contains(text); };
        }

        [Theory]
        [InlineData("mqtt://localhost:{0}/client/test?qos=1&debug=true")]
        [InlineData("localhost:{0}/client/test?qos=1&debug=true")]
        [InlineData("//localhost:{0}/client/test?qos=1&debug=true")]
        public void PrintsTheMessagesOfItsTopicUntilAKeyIsPressed(string format)
        {
            var output = new StringBuilder();
            var uri = string.Format(format, _broker.Port);
            // Console.ReadKey needs a terminal: script gives the client one.
            var client = Start("script", string.Format("-qfc \"mono {0} '{1}'\" /dev/null", Exe, uri), output);
            try
            {
                // Publishing before the client has subscribed would lose the messages, so the test
                // waits for the client to print #Number subs. first.
                Assert.True(Wait.Until(Printed(output, "#Number subs.")), output.ToString());
                using (var publisher = new Mosquitto("client-test-publisher", true))
                {
                    ushort mid = 0;
                    Assert.True(publisher.Connect("localhost", _broker.Port, 60));
                    publisher.Start();
                    publisher.Publish(ref mid, "client/test", Encoding.ASCII.GetBytes("first"), Qos.Once, false);
                    publisher.Publish(ref mid, "client/test", Encoding.ASCII.GetBytes("second"), Qos.Once, false);
                    // Only the second value is awaited here; the first is checked in the output
                    // after the client has exited.
                    Assert.True(Wait.Until(Printed(output, "Value second")), output.ToString());
                }
                // The client reads a key from its terminal, and writing q through the stdin of
                // script acts as that key press.
                client.StandardInput.Write('q');
                client.StandardInput.Flush();
                Assert.True(client.WaitForExit(10000), "the client did not end on a key");
            }
            finally
            {
                // This runs when an assert threw before the client ended, so a failing run leaves
                // no client process behind.
                if (!client.HasExited) client.Kill();
            }
            var text = output.ToString();
            Assert.Contains("Connected Success", text);
            Assert.Contains("sending SUBSCRIBE", text);
            Assert.Contains("Topic client/test", text);
            Assert.Contains("Value first", text);
        }

        [Fact]
        public void WithoutAnArgumentPrintsNothingAndExitsWithZero()
        {
            var output = new StringBuilder();
            var client = Start("mono", Exe, output);
            Assert.True(client.WaitForExit(10000));
            // The untimed WaitForExit also waits for the asynchronous output reader to drain, so
            // the output is complete before it is checked.
            client.WaitForExit();
            Assert.Equal(0, client.ExitCode);
            Assert.Equal("", output.ToString().Trim());
        }
    }
}
