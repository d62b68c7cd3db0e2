using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace mosquitto.net.tests
{
    /// <summary>
    /// A mosquitto broker on a free loopback port, ended by its process id. With config lines it
    /// runs from a config file whose listener is that port.
    /// </summary>
    public sealed class Broker : IDisposable
    {
        private readonly Process _process;
        private readonly string _config;

        public Broker() : this(null)
        {
        }

        internal Broker(string config)
        {
            Port = FreePort();
            var args = "-p " + Port;
            if (config != null)
            {
                _config = TempFile(".conf");
                args = "-c " + _config;
                File.WriteAllText(_config, "listener " + Port + " 127.0.0.1\n" + config);
            }
            _process = Process.Start(new ProcessStartInfo("/usr/sbin/mosquitto", args) {UseShellExecute = false, RedirectStandardError = true});
            _process.ErrorDataReceived += (s, e) => { };
            _process.BeginErrorReadLine();
            Assert.True(Wait.Until(Accepts), "the broker does not listen");
        }

        public int Port { get; private set; }

        /// <summary>
        /// A loopback port where nothing listens.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// A path in the shared temp folder, so that a broker that drops root can read it.
        /// </summary>
        public static string TempFile(string extension)
        {
            return Path.Combine(Path.GetTempPath(), "mosquitto-test-" + Guid.NewGuid() + extension);
        }

        private bool Accepts()
        {
            try
            {
                new TcpClient("127.0.0.1", Port).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
            if (_config != null)
            {
                File.Delete(_config);
            }
        }
    }

    [CollectionDefinition("broker")]
    public class BrokerCollection : ICollectionFixture<Broker>
    {
    }

    public static class Wait
    {
        public static bool Until(Func<bool> condition)
        {
            var deadline = DateTime.Now.AddSeconds(10);
            while (!condition())
            {
                if (DateTime.Now > deadline)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }
    }
}
