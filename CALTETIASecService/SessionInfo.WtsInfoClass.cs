public static partial class SessionInfo
{
    /// <summary>
    /// The WTS_INFO_CLASS values that WTSQuerySessionInformation is asked for, as wtsapi32 numbers them.
    /// </summary>
    public enum WtsInfoClass
    {
        WTSUserName = 5,
        WTSDomainName = 7
    }
}
