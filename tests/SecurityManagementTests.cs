using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BrilaVia;
using CALTETIASecLib;
using SecurityManagement;
using Xunit;

namespace Security.Tests
{
    // A webservice on 127.0.0.1 that answers every request with 200 OK.
    public sealed class LocalWebservice : IDisposable
    {
        private readonly TcpListener listener;

        public LocalWebservice(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Reads the bound endpoint, so with port 0 it gives the port the system chose.
        /// </summary>
        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    using (var client = listener.AcceptTcpClient())
                    {
                        var reader = new StreamReader(client.GetStream());
                        // Reads request headers up to the blank line that ends them, or the end of
                        // the stream, before answering. The reply closes the connection, so each
                        // request needs its own client.
                        while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                        var answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 2\r\nConnection: close\r\n\r\nOK");
                        client.GetStream().Write(answer, 0, answer.Length);
                    }
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Stopping the listener makes the blocked AcceptTcpClient throw. The catch blocks in Serve
        /// turn that into the end of the thread.
        /// </summary>
        public void Dispose() { listener.Stop(); }
    }

    public class NetworkAdapterTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly string bindings;
        private readonly string path = Environment.GetEnvironmentVariable("PATH");

        public NetworkAdapterTests()
        {
            Directory.CreateDirectory(dir);
            bindings = Path.Combine(dir, "bindings.txt");
            // The cmdlet scripts lie in stubs/bin, four folder levels above the test output
            // folder.
            string cmdlets = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/bin"));
            Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + cmdlets + Path.PathSeparator + path);
            Environment.SetEnvironmentVariable("NETADAPTER_BINDINGS", bindings);
            // Each test starts with an empty DisabledAdapters list, so no adapters from an earlier
            // test get enabled again.
            Common.SetCaltetiaSecServiceConfigValue(Constants.ConfigKey.DisabledAdapters, "");
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Common.SetCaltetiaSecServiceConfigValue(Constants.ConfigKey.DisabledAdapters, "");
        }

        [Fact]
        public void DisableStoresAdaptersAndEnableRestoresThem()
        {
            // Each line is name;enabled. Two adapters have IPv6 bound and one does not.
            File.WriteAllText(bindings, "Ethernet;True\nEthernet 2;True\nWi-Fi;False\n");

            Assert.True(NetworkAdapterManagement.DisableIpv6NetworkAdapters());
            // Only the two bound adapters are stored, joined by ';'.
            Assert.Equal("Ethernet;Ethernet 2", Common.GetCaltetiaSecServiceConfigValue(Constants.ConfigKey.DisabledAdapters));
            Assert.Empty(NetworkAdapterManagement.GetActiveIpv6NetworkAdapters());

            Assert.True(NetworkAdapterManagement.EnableIpv6NetworkAdapters(out string msg));
            Assert.Equal("", msg);
            Assert.Equal("", Common.GetCaltetiaSecServiceConfigValue(Constants.ConfigKey.DisabledAdapters));
            // Enabling restores the bindings file exactly and empties the stored list.
            Assert.Equal("Ethernet;True\nEthernet 2;True\nWi-Fi;False\n", File.ReadAllText(bindings));
        }

        [Fact]
        public void FailingCmdletIsRetriedThenReported()
        {
            File.WriteAllText(bindings, "Ethernet;True\n");
            string calls = Path.Combine(dir, "calls.txt");
            string failing = Path.Combine(dir, "Disable-NetAdapterBinding");
            File.WriteAllText(failing, "#!/bin/sh\necho call >> '" + calls + "'\necho denied >&2\nexit 1\n");
            System.Diagnostics.Process.Start("chmod", "+x " + failing).WaitForExit();

            Assert.False(NetworkAdapterManagement.DisableIpv6NetworkAdapters());
            // Two lines in calls.txt mean the failed disable was tried a second time before it was
            // reported.
            Assert.Equal(2, File.ReadAllLines(calls).Length);
            // Ethernet stays bound, since no disable went through.
            Assert.Equal(new[] { "Ethernet" }, NetworkAdapterManagement.GetActiveIpv6NetworkAdapters());
        }
    }

    public class WebserviceTests
    {
        [Fact]
        public void IpRangeLiesAroundTheReachableWebservice()
        {
            using (var webservice = new LocalWebservice(0))
            {
                Assert.Equal("0.0.0.0 - 127.0.0.0 and 127.0.0.2 - 255.255.255.255", WebserviceManagement.GetIpRange("127.0.0.1:" + webservice.Port));
            }
            // An empty URL gives this fixed message instead of a range.
            Assert.Equal("Error while getting allowed IP range. Please check the file!", WebserviceManagement.GetIpRange(""));
        }

        [Fact]
        public void UrlSplitsIntoHostAndPort()
        {
            // The port is the number after the colon. No colon, or a part that is not a number,
            // gives 0.
            Assert.Equal(8443, WebserviceManagement.GetPortFromWebserviceUrl("ws.example:8443"));
            Assert.Equal(0, WebserviceManagement.GetPortFromWebserviceUrl("ws.example"));
            Assert.Equal(0, WebserviceManagement.GetPortFromWebserviceUrl("ws.example:port"));
            // The host part comes back the same whether or not a port is given.
            Assert.Equal("ws.example", WebserviceManagement.GetWebserviceUrlWithoutPort("ws.example:8443", out _));
            Assert.Equal("ws.example", WebserviceManagement.GetWebserviceUrlWithoutPort("ws.example", out _));
        }

        [Fact]
        public void WebserviceIsReachableOnlyWhereItListens()
        {
            int port;
            using (var webservice = new LocalWebservice(0))
            {
                port = webservice.Port;
                Assert.True(WebserviceManagement.IsWebserviceReachable("127.0.0.1:" + port, out string msg, false, false));
                Assert.Equal("", msg);
            }
            // After Dispose nothing listens on that port, so the same URL is unreachable and the
            // message says why.
            Assert.False(WebserviceManagement.IsWebserviceReachable("127.0.0.1:" + port, out string error, false, false));
            Assert.StartsWith("ERROR - Could not connect to webservice", error);
        }

        [Fact]
        public void PortInUseSeesAListener()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // PortInUse is true while the listener holds the port and false once it has stopped.
            Assert.True(SecHelper.PortInUse(port));
            listener.Stop();
            Assert.False(SecHelper.PortInUse(port));
        }
    }
}
