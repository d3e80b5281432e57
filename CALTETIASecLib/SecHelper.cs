/*
 * Runs static environment checks for the host application: a timed TCP connect test, a scan of
 * active TCP listeners for a port, presence or deletion of five named Windows Firewall rules, and
 * detection of an attached debugger or a running process from a fixed name list. The methods share
 * no state except the default loopback endpoint fields, and none needs to be called in a set
 * order. Most failures are caught and logged through Logger rather than thrown. Rule names, host
 * and log texts all come from StringDecryptor.bf.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Net.Sockets;
using SecurityManagement;
using BrilaVia;

namespace CALTETIASecLib
{
    /// <summary>
    /// Stateless helper; every member is static, so callers use it without creating an instance.
    /// </summary>
    public class SecHelper
    {
        /// <summary>
        /// Paired with portNumber to build DefaultIpEndPoint; neither is changed anywhere in this
        /// class.
        /// </summary>
        private static IPAddress ipAddress = IPAddress.Loopback;
        private static int portNumber = 12000;

        public static IPEndPoint DefaultIpEndPoint
        {
            get { return new IPEndPoint(ipAddress, portNumber); }
        }

        /// <summary>
        /// tries to connect to the loopback host on the given port
        /// </summary>
        /// <param name="portNumber"></param>
        /// <returns>true if connection OK, false if connection failed</returns>
        public static bool TelnetLoopbackHost(int portNumber)
        {
            // The parameter portNumber hides the static field of the same name, so the port
            // connected to is always the caller's argument.
            try
            {
                using (TcpClient tcpClient = new TcpClient())
                {
                    tcpClient.SendTimeout = 200; // 200ms timeout !!!!

                    // The host name passed here comes from StringDecryptor.bf, not from ipAddress,
                    // so DefaultIpEndPoint has no effect on this test.
                    var result = tcpClient.BeginConnect(StringDecryptor.bf(-723874204), portNumber, null, null);
                    // Waits at most 200 ms for the asynchronous connect; when the wait times out,
                    // the using block disposes the client, which closes the pending socket.
                    var success = result.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(200));
                    if (!success)
                    {
                        return false;
                    }

                    // EndConnect throws if the connection was refused, so a closed port lands in
                    // the catch block and returns false rather than true.
                    tcpClient.EndConnect(result);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.LogExceptionEncrypted(ex);
                Logger.LogWarning(StringDecryptor.bf(-723874220));
                return false;
            }
        }

        /// <summary>
        /// checks if port is in use on localhost
        /// </summary>
        /// <param name="port"></param>
        /// <returns>true if port is in use </returns>

        public static bool PortInUse(int port)
        {
            var inUse = false;
            var ipProperties = IPGlobalProperties.GetIPGlobalProperties();
            var eps = ipProperties.GetActiveTcpListeners();
            foreach (var ep in eps)
                if (ep.Port == port)
                {
                    inUse = true;
                    break;
                }
            return inUse;
        }

        public static bool AreCaltetiaRulesOK()
        {
            bool isOk;

            try
            {
                Logger.LogInfoEncrypted(StringDecryptor.bf(-723874246));
                var blockrule01Ok = WindowsFirewallAPIMgmt.IsRuleInFirewall(StringDecryptor.bf(-723874292));
                var blockrule02Ok = WindowsFirewallAPIMgmt.IsRuleInFirewall(StringDecryptor.bf(-723874071));
                var blockrule04Ok = WindowsFirewallAPIMgmt.IsRuleInFirewall(StringDecryptor.bf(-723874090));
                var blockrule05Ok = WindowsFirewallAPIMgmt.IsRuleInFirewall(StringDecryptor.bf(-723874126));
                var blockrule06Ok = WindowsFirewallAPIMgmt.IsRuleInFirewall(StringDecryptor.bf(-723874158));
                // The non-short-circuit & runs all five lookups even after one returns false, and
                // the result is true only when every rule exists; any exception makes it false.
                isOk = blockrule01Ok & blockrule02Ok &  blockrule04Ok & blockrule05Ok & blockrule06Ok;
            }
            catch (Exception ex)
            {
                Logger.LogExceptionEncrypted(ex);
                isOk = false;
            }
            return isOk;
        }

        public static bool DeleteCaltetiaRules()
        {
            bool deleteOk = false;

            Logger.LogInfoEncrypted(StringDecryptor.bf(-723873931));
            try
            {
                var blockrule01Ok = WindowsFirewallAPIMgmt.DeleteRule(StringDecryptor.bf(-723874292));
                var blockrule02Ok = WindowsFirewallAPIMgmt.DeleteRule(StringDecryptor.bf(-723874071));
                var blockrule04Ok = WindowsFirewallAPIMgmt.DeleteRule(StringDecryptor.bf(-723874090));
                var blockrule05Ok = WindowsFirewallAPIMgmt.DeleteRule(StringDecryptor.bf(-723874126));
                var blockrule06Ok = WindowsFirewallAPIMgmt.DeleteRule(StringDecryptor.bf(-723874158));
                // The & again forces all five DeleteRule calls to run, so one failed deletion
                // doesn't stop the others from being attempted.
                deleteOk = blockrule01Ok & blockrule02Ok & blockrule04Ok & blockrule05Ok & blockrule06Ok;
            }
            catch (Exception ex)
            {
                Logger.LogExceptionEncrypted(ex);
                deleteOk = false;
            }

            // The success or warning log is written after the catch, so an exception is logged
            // both as the exception and as the failure warning.
            if (deleteOk)
            {
                Logger.LogInfoEncrypted(StringDecryptor.bf(-723873973));
            }
            else
            {
                Logger.LogWarningEncrypted(StringDecryptor.bf(-723874015));
            }
            return deleteOk;
        }

        /// <summary>
        /// determines if "the process" is being run via debugger or a debug or remote control tool is running
        /// </summary>
        /// <returns>true if debugger attached or tool found</returns>
        public static bool IsDebuggerOrRemoteContolToolPresent(out string msg)
        {
            // msg stays empty on every normal return and is set only when the check itself throws.
            msg = String.Empty;
            bool retVal = false;
            try
            {
                var debugToolList = new List<string>();

                debugToolList.Add(StringDecryptor.bf(-723873804));
                debugToolList.Add(StringDecryptor.bf(-723873821));
                debugToolList.Add(StringDecryptor.bf(-723873830));
                debugToolList.Add(StringDecryptor.bf(-723873833));
                debugToolList.Add(StringDecryptor.bf(-723873851));
                debugToolList.Add(StringDecryptor.bf(-723873872));
                debugToolList.Add(StringDecryptor.bf(-723873875));
                debugToolList.Add(StringDecryptor.bf(-723873895));
                debugToolList.Add(StringDecryptor.bf(-723873900));
                debugToolList.Add(StringDecryptor.bf(-723873917));
                debugToolList.Add(StringDecryptor.bf(-723874689));
                debugToolList.Add(StringDecryptor.bf(-723874708));
                debugToolList.Add(StringDecryptor.bf(-723874721));
                debugToolList.Add(StringDecryptor.bf(-723874742));
                debugToolList.Add(StringDecryptor.bf(-723874757));
                debugToolList.Add(StringDecryptor.bf(-723874775));
                debugToolList.Add(StringDecryptor.bf(-723874777));
                debugToolList.Add(StringDecryptor.bf(-723874798));
                debugToolList.Add(StringDecryptor.bf(-723874801));
                debugToolList.Add(StringDecryptor.bf(-723874563));
                debugToolList.Add(StringDecryptor.bf(-723874582));
                debugToolList.Add(StringDecryptor.bf(-723874597));
                debugToolList.Add(StringDecryptor.bf(-723874615));
                debugToolList.Add(StringDecryptor.bf(-723874620)); 
                debugToolList.Add(StringDecryptor.bf(-723873875));
                debugToolList.Add(StringDecryptor.bf(-723873895));
                debugToolList.Add(StringDecryptor.bf(-723873900));

                // Debugger.IsAttached covers a managed debugger, while the kernel32 call reports a
                // native debugger attached to the process.
                retVal = Debugger.IsAttached || CIsDebuggerPresent();

                if (retVal)
                {
                    Logger.LogInternOrEncryptedDebug(StringDecryptor.bf(-723874638));
                }

                // The process scan runs only when no debugger was found, so the cheaper check
                // decides first.
                if (!retVal)
                {
                    foreach (var process in Process.GetProcesses())
                    {
                        // An exception while reading one process is ignored, so a process that
                        // exits or can't be read doesn't stop the scan.
                        try
                        {
                            // Each process name is lower-cased and compared exactly and
                            // case-sensitively, so list entries containing upper-case letters can
                            // never match. The first match ends the scan.
                            if (debugToolList.Contains(process.ProcessName.ToLower()))
                            {
                                Logger.LogInternOrEncryptedDebug(StringDecryptor.bf(-723874672) + process.ProcessName);
                                retVal = true;
                                break;
                            }
                        }
                        catch
                        { }
                    }
                }

                return retVal;
            }
            catch (Exception ex)
            {
                Logger.LogExceptionEncrypted(ex);
                msg = StringDecryptor.bf(-723874448);
                // Any failure of the whole check returns true, so callers treat an unverifiable
                // environment the same as a detected tool.
                return true;
            }
        }

        /// <summary>
        /// IsDebuggerOrRemoteContolToolPresent => external importdll
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "IsDebuggerPresent")]
        private static extern bool CIsDebuggerPresent();        
    }
}
