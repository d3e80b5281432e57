/*
 * Reads the name of the signed-in user in two independent ways: WMI's Win32_ComputerSystem query,
 * and the Remote Desktop Services session API in Wtsapi32. Both methods catch their own
 * exceptions, log them, and return whatever name they had gathered by then, so a failure shows up
 * as an empty string rather than a throw.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using BrilaVia;

public static partial class SessionInfo
{
    /// <summary>
    /// A zero server handle means the local server. Each buffer this returns must be released with
    /// WTSFreeMemory.
    /// </summary>
    [DllImport("Wtsapi32.dll")]
    private static extern bool WTSQuerySessionInformation(
        IntPtr hServer, int sessionId, WtsInfoClass wtsInfoClass,
        out IntPtr ppBuffer, out int pBytesReturned);

    [DllImport("Wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr pMemory);

    public static string GetManagementUserName()
    {
        string userName = string.Empty;
        try
        {
            using (var search = new ManagementObjectSearcher(
                "Select * from Win32_ComputerSystem"))
            using (ManagementObjectCollection managementObjectCollection = search.Get())
            {
                ManagementBaseObject managementBaseObject = null;
                if (managementObjectCollection != null)
                {
                    // First() throws on an empty result set, and the outer catch then turns that
                    // into an empty return value.
                    managementBaseObject =
                        managementObjectCollection.Cast<ManagementBaseObject>()
                            .First();
                    if (managementBaseObject != null)
                        try { userName = managementBaseObject["UserName"].ToString(); }
                        catch
                        {
                        }
                }
                if (!string.IsNullOrWhiteSpace(userName)) { userName = Path.GetFileName(userName); }
            }
        }
        catch (Exception exc) { Logger.LogException(exc); }
        return userName;
    }

    public static string GetSessionUserName(int session,
        bool includeDomain)
    {
        string userName = string.Empty;
        try
        {
            if (
                WTSQuerySessionInformation(IntPtr.Zero, session,
                    WtsInfoClass.WTSUserName, out IntPtr buffer,
                    out int bytesReturned))
            {
                // The byte count includes the terminating null, so a count of 1 means an empty
                // name and the field is left unchanged.
                if (bytesReturned > 1)
                    userName = Marshal.PtrToStringAnsi(buffer);
                WTSFreeMemory(buffer);
                // The domain is queried only after a non-empty user name was found. The result
                // takes the form "DOMAIN@user".
                if (includeDomain && bytesReturned > 1)
                    if (
                        WTSQuerySessionInformation(IntPtr.Zero, session,
                            WtsInfoClass.WTSDomainName,
                            out buffer, out bytesReturned)
                    )
                    {
                        if (bytesReturned > 1)
                            userName =
                                $"{Marshal.PtrToStringAnsi(buffer)}@{userName}";
                        WTSFreeMemory(buffer);
                    }
            }
            return userName;
        }
        catch (Exception exc)
        {
            Logger.LogDebug(exc.ToString());
            return userName;
        }
    }

    public enum UserKind
    {
        Someone = 0,
        KioskUser = 1
    }
}
