using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Security.Tests
{
    public class SocketReaderTests
    {
        [Fact]
        public void DebugBuildAnswersEachMessageAndStopClosesTheConnection()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (var client = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port))
            {
                var reader = new SocketReader(listener.AcceptSocket());
                listener.Stop();
                reader.Start();
                var stream = client.GetStream();
                stream.ReadTimeout = 5000;
                stream.Write(Encoding.ASCII.GetBytes("Hello"), 0, 5);
                var reply = new byte[2];
                int count = 0;
                while (count < 2) count += stream.Read(reply, count, 2 - count);
                Assert.Equal(":D", Encoding.ASCII.GetString(reply));

                reader.Stop();

                Assert.True(reader.IsClosed());
                Assert.Equal(0, stream.Read(reply, 0, 2));
            }
        }
    }
}
