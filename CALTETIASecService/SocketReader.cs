using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BrilaVia;

public sealed class SocketReader
{
    private const int RecvBufSize = 1024;
    private Socket _sock;
    private readonly StringBuilder _sb = new StringBuilder();
    private bool _stopClient, _isTimedOut;
    private Thread _clientThread;

    //auto timer => _lastActivity != _time;
    private DateTime _lastActivity, _time;

    public SocketReader
        (Socket socket) { _sock = socket; }

    /// <summary>
    ///     Initializes the client, only when the instance variable (_sock) is not null,
    /// </summary>
    public void Start()
    {
        if (_sock != null)
        {
            _clientThread = new Thread(ClientThreadRun);
            _clientThread.Start();
            Logger.LogTrace(
                "Client started...");
        }
    }

    /// <summary>
    ///     Here goes the main work, running continuously, until _stopClient is set to true;
    ///     Either by a local system timer, or by a call to
    ///     <see
    ///         cref="Stop" />
    /// </summary>
    private void ClientThreadRun()
    {
        _lastActivity = DateTime.Now;
        _time = DateTime.Now;
        var timer = new Timer(OnAutoTimerElapseEventHandler, null, 15000,
            15000);
        while (!_stopClient)
            try
            {
                _time = DateTime.Now;
                Receive();
                if (Common.IsDebug)
                {
                    _sock.Send(Encoding.ASCII.GetBytes(":D"));
                }
            }
            catch (Exception ex)
            {
                Logger.LogExceptionEncrypted(ex);

                _stopClient = true;
                _isTimedOut = true;
            }
        timer.Change(-1, -1);
        timer = null;
    }


    /// <summary>
    ///     Call this method to set <see cref="_stopClient" /> to true, to cause the loop to end, in the
    ///     <see
    ///         cref="ClientThreadRun" />
    ///     method
    /// </summary>
    public void Stop()
    {
        Logger.LogTrace(
            "Entering...StopClient()");
        try
        {
            if (_sock == null)
                return;
            _stopClient = true;
            _sock.Close();
            _ = _clientThread.Join(1000);
            if (_clientThread.IsAlive)
                _clientThread.Abort();
            _clientThread = null;
            _sock = null;
            _isTimedOut = true;
        }
        catch (Exception exc)
        {
            Logger.LogExceptionEncrypted(exc);
        }
        Logger.LogTrace(
            "Leaving:-)...StopClient()");
    }

    /// <summary>
    ///     Returns whether the client has been closed or has timed out.
    /// </summary>
    public bool IsClosed() { return _isTimedOut; }

    private void Receive()
    {
        var data = new byte[RecvBufSize];
        int count = _sock.Receive(data);
        if (count == 0)
        {
            // the peer closed the connection
            _stopClient = true;
            _isTimedOut = true;
            return;
        }
        string msg = Encoding.ASCII.GetString(data, 0, count);
        _sb.Append(msg + Environment.NewLine);
        Logger.LogInfoEncrypted(_sb.ToString());
    }

    private void OnAutoTimerElapseEventHandler(object obj)
    {
        if (_lastActivity.Equals(_time)) Stop();
        else _lastActivity = _time;
        Logger.LogTrace(
            "Leaving...OnAutoTimerElapseEventHandler()");
    }
}
