/*
 * Exercises SocketReader on the server end of a real loopback connection, driving it from the
 * client end. Accept connects a TcpClient to a listener on a free port and hands back the accepted
 * socket. The tests expect a two-byte ":D" answer to a message, expect Stop to close the
 * connection, and expect the reader to report closed after the peer disconnects or when it is
 * started on a socket that is already closed.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Security.Tests
{
    public class SocketReaderTests
    {
        // The server side of a connected loopback socket; client is the other end.
        private static Socket Accept(out TcpClient client)
        {
            // Port 0 lets the system choose a free port, so runs don't clash over a fixed number.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            client = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            var socket = listener.AcceptSocket();
            // Stopping the listener only ends accepting; the accepted socket stays connected.
            listener.Stop();
            return socket;
        }

        private static bool ClosesWithin5s(SocketReader reader)
        {
            var watch = Stopwatch.StartNew();
            while (!reader.IsClosed() && watch.ElapsedMilliseconds < 5000) Thread.Sleep(50);
            // Checked once more after the loop, so false means still open after five seconds.
            return reader.IsClosed();
        }

        [Fact]
        public void DebugBuildAnswersEachMessageAndStopClosesTheConnection()
        {
            var reader = new SocketReader(Accept(out TcpClient client));
            using (client)
            {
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
                // A read of 0 bytes means the server end shut the connection down.
                Assert.Equal(0, stream.Read(reply, 0, 2));
            }
        }

        [Fact]
        public void PeerCloseOrClosedSocketEndsTheClient()
        {
            var reader = new SocketReader(Accept(out TcpClient client));
            reader.Start();
            client.Close();
            Assert.True(ClosesWithin5s(reader));

            // As when Stop closes the socket between two reads.
            var closed = Accept(out client);
            closed.Close();
            client.Close();
            var readerOfClosed = new SocketReader(closed);
            readerOfClosed.Start();
            Assert.True(ClosesWithin5s(readerOfClosed));
        }
    }
}
