// Runs the public calls of CALTETIASecLib, SecurityManagement and BrilaVia once and prints each result.
// Argument: the webservice URL, "host:port". The service's config file is copied next to the exe.
using System;
using BrilaVia;
using CALTETIASecLib;
using SecurityManagement;

/// <summary>
/// Everything goes to the console, one line per call. Each line has the call's name and its result
/// as text.
/// </summary>
internal static class SecurityExample
{
    private static void Main(string[] args)
    {
        string webserviceUrl = args.Length > 0 ? args[0] : "127.0.0.1:8443";
        Logger.SetTracing(false);
        Logger.IsDebugActive = false;
        string msg;

        // Encrypts a fixed word and decrypts it again. The printed line shows the cipher text and,
        // after the arrow, the word that decryption gives back.
        string encrypted = CaltetiaCryptography.EncryptToString("Hello");
        Print("CaltetiaCryptography round trip", encrypted + " -> " + CaltetiaCryptography.DecryptFromString(encrypted));
        Logger.LogInfo("SecurityExample started");
        // The file name here is built in the same form as the log file's name: program name,
        // today's date in the library's log date format, then the log extension. It is written out
        // here, not read from Logger.
        Print("Logger.LogInfo", "written to SecurityExample" + DateTime.Now.ToString(Constants.LogFileNameDateFormatString) + Constants.LogExtension);

        // The port is the part after the colon, so the default argument gives 8443. A URL without
        // a port gives 0.
        int port = WebserviceManagement.GetPortFromWebserviceUrl(webserviceUrl);
        Print("SecHelper.PortInUse(" + port + ")", SecHelper.PortInUse(port));
        Print("SecHelper.TelnetLoopbackHost(" + port + ")", SecHelper.TelnetLoopbackHost(port));
        Print("SecHelper.IsDebuggerOrRemoteContolToolPresent", SecHelper.IsDebuggerOrRemoteContolToolPresent(out msg) + " " + msg);
        Print("WebserviceManagement.GetIpRange", WebserviceManagement.GetIpRange(webserviceUrl));

        // Disabling stores the adapters it changed under DisabledAdapters in the service config.
        // Enabling works from that list and empties it, which the print of the key after each call
        // makes visible.
        Print("NetworkAdapterManagement.DisableIpv6NetworkAdapters", NetworkAdapterManagement.DisableIpv6NetworkAdapters());
        Print("  DisabledAdapters", Common.GetCaltetiaSecServiceConfigValue(Constants.ConfigKey.DisabledAdapters));
        Print("NetworkAdapterManagement.EnableIpv6NetworkAdapters", NetworkAdapterManagement.EnableIpv6NetworkAdapters(out msg) + " " + msg);
        Print("  DisabledAdapters", Common.GetCaltetiaSecServiceConfigValue(Constants.ConfigKey.DisabledAdapters));

        // If the firewall class cannot be set up, its first use throws
        // TypeInitializationException. The cause is in the inner exception, which is printed so
        // that the rule check below still runs.
        try
        {
            Print("WindowsFirewallAPIMgmt.AddCaltetiaRules", WindowsFirewallAPIMgmt.AddCaltetiaRules(out msg, webserviceUrl) + " " + msg);
        }
        catch (TypeInitializationException ex)
        {
            Print("WindowsFirewallAPIMgmt.AddCaltetiaRules", "no firewall here: " + ex.InnerException.Message);
        }
        Print("SecHelper.AreCaltetiaRulesOK", SecHelper.AreCaltetiaRulesOK());
    }

    private static void Print(string call, object result)
    {
        Console.WriteLine(call + ": " + result);
    }
}
