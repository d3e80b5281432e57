/*
 * Runs a TCP command endpoint: the constructor builds a SimpleTcpServer on
 * SecHelper.DefaultIpEndPoint and starts it. Each delimited message is decrypted, and only
 * messages whose prefix is a hash of the app name plus a minute-based time figure are accepted. An
 * accepted message is answered with an encrypted reply that carries a matching hash built from the
 * service name. The parameterless StartServer relies on _server and _ipEndPoint having been set by
 * StartServer(IPEndPoint), and TryRestart chooses between the two overloads.
 */
using System;
using System.Net;
using BrilaVia;
using CALTETIASecLib;
using SimpleTCP;

public sealed class TcpCommandServer
{
    private SimpleTcpServer _server;
    private IPEndPoint _ipEndPoint;

    public TcpCommandServer() { StartServer(SecHelper.DefaultIpEndPoint); }

    public bool IsServerStarted() { return _server.IsStarted; }

    public void StartServer()
    {
        Logger.LogTrace(
            "Entering...Start()");
        // If the server is already listening this does nothing, so repeated calls never bind the
        // port twice.
        if (!_server.IsStarted)
            _server.Start(_ipEndPoint.Address,
                _ipEndPoint.Port);
    }

    public void StopServer()
    {
        try
        {
            if (_server.IsStarted)
            {
                Logger.LogTrace(
                    "Calling..._server.Stop()...");
                _server.Stop();
            }
        }
        catch (Exception ex)
        {
            Logger.LogTrace(
                "SocketServer..._server.IsStarted...");
            Logger.LogExceptionEncrypted(ex);
        }
        finally
        {
            Logger.LogTrace(
                "finally..._server.IsStarted..._" +
                _server.IsStarted);
        }
        Logger.LogTrace(
            "Leaving..._server.Stop()...");
    }

    public bool TryRestart()
    {
        try
        {
            // If construction failed before the fields were set, the server is rebuilt from the
            // default endpoint. Otherwise the existing instance is restarted, keeping its single
            // handler subscription.
            if (_ipEndPoint == null || _server == null)
            {
                StartServer(SecHelper.DefaultIpEndPoint);
            }
            else
            {
                StartServer();
            }
            return IsServerStarted();
        }
        catch (Exception ex)
        {
            Logger.LogExceptionEncrypted(ex);
            return false;
        }
    }

    private void StartServer(IPEndPoint ip)
    {
        try
        {
            _ipEndPoint = ip;
            _server = new SimpleTcpServer();
            _server.AutoTrimStrings = true;
            // SimpleTCP splits incoming bytes into messages at this byte, so clients must end each
            // command with it.
            _server.Delimiter = 0x13;
            _server.StringEncoder = System.Text.Encoding.UTF8;
            // The handler is attached only when a new server object is created, so a restart
            // through StartServer() never adds a second subscription.
            _server.DataReceived += Server_DataReceived;
            StartServer();
        }
        catch (Exception ex)
        {
            Logger.LogExceptionEncrypted(ex);
        }
    }

    private void Server_DataReceived(object sender,
        Message message)
    {
        string txtSend = message.MessageString;
        string returnTxt = string.Empty;
        Logger.LogInternOrEncryptedDebug(
            "--Server_DataReceived().txtSend.." +
            txtSend);
        try
        {
            returnTxt = HandleReceivedMsg(txtSend);
            return;
        }
        catch (Exception exc)
        {
            Logger.LogWarning(
                "Error in Server data received. Check Encrypted log!");
            Logger.LogWarningEncrypted(exc.ToString());
            returnTxt = "Error";
            return;
        }
        finally
        {
            // The reply is sent in the finally block, so every message gets a line back: the
            // encrypted response, "Error", or an empty line for an unconfirmed message.
            message.ReplyLine(returnTxt + Environment.NewLine);
        }
    }

    private bool IsMessageOk(string enc,
        out string dec)
    {
        dec = string.Empty;
        string decrypted =
            CaltetiaCryptography.DecryptFromString(enc);
        string conf = CreateConfirmText();
        int confLength = conf.Length;
        // The comparison ignores case. If the decrypted text is shorter than the hash, Substring
        // throws, and HandleReceivedMsg's catch answers "Error".
        bool isConfirmed = string.Compare(decrypted.Substring(0,
                confLength), conf,
            StringComparison.OrdinalIgnoreCase) == 0;
        if (isConfirmed)
        {
            // This is the length of the payload after the prefix. For example, a 44-character hash
            // in a 50-character decrypted text leaves a 6-character command.
            int index = decrypted.Length - confLength;
            dec = decrypted.Substring(confLength, index);
            return isConfirmed;
        }
        Logger.LogWarningEncrypted(
            "isMessageOk()...NOT confirmed Encrypted...");
        return isConfirmed;
    }

    private string CreateConfirmText()
    {
        return
            CaltetiaCryptography.GetHashedString(
                Constants.AppName + GetTimeFigure());
    }

    private string HandleReceivedMsg(string txt)
    {
        string response = string.Empty;
        try
        {
            string decrypted;
            if (IsMessageOk(txt, out decrypted) && !string.IsNullOrWhiteSpace(decrypted))
            {
                // The reply mirrors the check but hashes the service name, which lets the client
                // verify that the answer came from this service.
                response = Constants.ServiceName + GetTimeFigure();
                response = CaltetiaCryptography.GetHashedString(response);
                if (decrypted == Constants.DeactivateSecurity)
                {
                    Common.SetCaltetiaSecServiceConfigValue(Constants.ConfigKey.LastState,
                        CaltetiaCryptography.EncryptToString(Constants.DeactivateSecurity));
                    response += Constants.DeactivateSecurity;
                }
                else
                {
                    // Any command other than deactivation is looked up in ColourChart.Colours. If
                    // that lookup throws, the catch below returns "Error".
                    response += ColourChart.Colours[decrypted];
                }
                response = CaltetiaCryptography.EncryptToString(response);
            }
            else
            {
                // The response stays empty here, and the caller sends an empty line.
                Logger.LogWarningEncrypted(
                    "Found no knowledge for:" +
                    decrypted);
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarningEncrypted(ex.ToString());
            response = "Error";
        }
        return response;
    }

    private int GetTimeFigure()
    {
        // The value changes with the minute, so sender and receiver must compute it within the
        // same minute. For example, at 10:30 on the 15th of March it is Year + 3*15 + 10*30 = Year
        // + 345. Different times can yield the same figure.
        return checked(DateTime.Now.Year + DateTime.Now.Month * DateTime.Now.Day +
               DateTime.Now.Hour * DateTime.Now.Minute);
    }
}
