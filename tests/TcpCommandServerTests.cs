using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using BrilaVia;
using Xunit;

namespace Security.Tests
{
    public sealed class RunningCommandServer : IDisposable
    {
        public readonly TcpCommandServer Server = new TcpCommandServer();

        public void Dispose() { Server.StopServer(); }
    }

    public class TcpCommandServerTests : IClassFixture<RunningCommandServer>
    {
        /// <summary>
        /// Each test fails here first if the fixture's server could not bind its port.
        /// </summary>
        public TcpCommandServerTests(RunningCommandServer running) { Assert.True(running.Server.IsServerStarted()); }

        // The figure the server puts into its confirm texts; it changes every minute.
        private static int Figure()
        {
            var now = DateTime.Now;
            // Month 3, day 4, hour 10, minute 30 adds 12 + 300 to the year.
            return now.Year + now.Month * now.Day + now.Hour * now.Minute;
        }

        // Sends one message and reads one line back; asks again when a minute boundary fell inside the exchange.
        private static string Ask(string confirmName, string command, out int figure)
        {
            while (true)
            {
                figure = Figure();
                string message = CaltetiaCryptography.EncryptToString(CaltetiaCryptography.GetHashedString(confirmName + figure) + command);
                using (var client = new TcpClient("127.0.0.1", 12000))
                {
                    // Char 0x13 ends the message, and ReadLine then waits for the server's
                    // newline.
                    var bytes = Encoding.UTF8.GetBytes(message + (char)0x13);
                    client.GetStream().Write(bytes, 0, bytes.Length);
                    string reply = new StreamReader(client.GetStream()).ReadLine();
                    // If the minute changed during the exchange, the server may have used another
                    // figure, so the request is sent again until both readings agree.
                    if (Figure() == figure) return reply;
                }
            }
        }

        private static string Expected(int figure, string word)
        {
            return CaltetiaCryptography.GetHashedString(Constants.ServiceName + figure) + word;
        }

        [Fact]
        public void DeactivateSecurityIsConfirmedAndStoredAsLastState()
        {
            // Cleared first, so the check on LastState can only pass if this request wrote it.
            Common.SetCaltetiaSecServiceConfigValue(Constants.ConfigKey.LastState, "");

            string reply = Ask(Constants.AppName, Constants.DeactivateSecurity, out int figure);

            Assert.Equal(Expected(figure, "DeactivateSecurity"), CaltetiaCryptography.DecryptFromString(reply));
            // The stored state is itself encrypted, so it is decrypted before comparing.
            Assert.Equal("DeactivateSecurity", CaltetiaCryptography.DecryptFromString(
                Common.GetCaltetiaSecServiceConfigValue(Constants.ConfigKey.LastState)));
        }

        [Fact]
        public void ColourNameGetsItsCode()
        {
            string reply = Ask(Constants.AppName, "red", out int figure);

            Assert.Equal(Expected(figure, "#FF0000"), CaltetiaCryptography.DecryptFromString(reply));
        }

        [Fact]
        public void RestartOnAPortInUseReportsFailure()
        {
            var second = new TcpCommandServer(); // 127.0.0.1:12000 is the fixture's
            Assert.False(second.IsServerStarted());
            // The fixture holds the port, so this server never started and restarting it fails as
            // well.
            Assert.False(second.TryRestart());
            typeof(TcpCommandServer).GetField("_server", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(second, null);
            Assert.False(second.TryRestart()); // with no server yet, TryRestart makes a new one
        }

        [Fact]
        public void WrongConfirmOrUnknownWordGetsNoColour()
        {
            // A wrong confirm name gets an empty reply, an unknown word gets "Error", and a blank
            // command gets an empty reply.
            Assert.Equal("", Ask("WrongApp", "Red", out _));
            Assert.Equal("Error", Ask(Constants.AppName, "NoSuchColour", out _));
            Assert.Equal("", Ask(Constants.AppName, " ", out _));
        }
    }
}
