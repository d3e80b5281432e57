// Stand-in for the SimpleTCP package, which is not served here: only the members that
// TcpCommandServer calls. A real TCP server: it accepts clients, splits each client's bytes at
// Delimiter, decodes each message with StringEncoder, trims it when AutoTrimStrings is set and
// raises DataReceived once per message; Message.ReplyLine writes back to that client.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SimpleTCP
{
    public class SimpleTcpServer
    {
        private TcpListener _listener;
        private readonly List<TcpClient> _clients = new List<TcpClient>();

        /// <summary>
        /// Delimiter starts at 0 and StringEncoder at null in this stub, while the package's
        /// constructor sets 0x13 and UTF-8. With no encoder set, the first delimiter ends that
        /// client's connection.
        /// </summary>
        public bool AutoTrimStrings { get; set; }
        public byte Delimiter { get; set; }
        public Encoding StringEncoder { get; set; }
        /// <summary>
        /// Raised once per delimited message in this stub. In the package that event is
        /// DelimiterDataReceived, and DataReceived gets each received chunk undivided.
        /// </summary>
        public event EventHandler<Message> DataReceived;

        public bool IsStarted { get { return _listener != null; } }

        public SimpleTcpServer Start(IPAddress ipAddress, int port)
        {
            var listener = new TcpListener(ipAddress, port);
            listener.Start();
            _listener = listener;
            new Thread(() => AcceptClients(listener)) { IsBackground = true }.Start();
            return this;
        }

        public void Stop()
        {
            var listener = _listener;
            _listener = null;
            listener?.Stop();
            lock (_clients)
            {
                foreach (var client in _clients) client.Close();
                _clients.Clear();
            }
        }

        private void AcceptClients(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    lock (_clients) _clients.Add(client);
                    new Thread(() => ReadClient(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { } // listener stopped
            catch (ObjectDisposedException) { }
        }

        private void ReadClient(TcpClient client)
        {
            var pending = new List<byte>();
            var buffer = new byte[4096];
            try
            {
                var stream = client.GetStream();
                int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        if (buffer[i] != Delimiter)
                        {
                            pending.Add(buffer[i]);
                            continue;
                        }
                        string text = StringEncoder.GetString(pending.ToArray());
                        pending.Clear();
                        DataReceived?.Invoke(this, new Message(client, AutoTrimStrings ? text.Trim() : text, StringEncoder));
                    }
                }
            }
            catch (Exception) { } // client gone or server stopped
            finally
            {
                lock (_clients) _clients.Remove(client);
                client.Close();
            }
        }
    }

    public class Message
    {
        private readonly TcpClient _client;
        private readonly Encoding _encoder;

        internal Message(TcpClient client, string messageString, Encoding encoder)
        {
            _client = client;
            _encoder = encoder;
            MessageString = messageString;
        }

        public string MessageString { get; private set; }

        public void ReplyLine(string data)
        {
            var bytes = _encoder.GetBytes(data + Environment.NewLine);
            _client.GetStream().Write(bytes, 0, bytes.Length);
        }
    }
}
