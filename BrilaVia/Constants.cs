/*
 * Holds the fixed names, formats, numbers and texts that the service, the shared library and the
 * setup dialog all read. There is no logic here; values only take effect where other code combines
 * them. Examples are the service name matched when stopping the service, the config file name
 * joined to a folder, and the enum whose member names become appSettings keys. The two
 * cryptography strings feed Rfc2898DeriveBytes as password and salt, so changing either makes
 * earlier ciphertext undecryptable.
 */
namespace BrilaVia
{
  /// <summary>
  /// Fixed names, formats, config keys and texts shared by the service, its libraries and its installer.
  /// </summary>
  public static class Constants
  {
    public static readonly string AppName = "CALTETIASec";
    public static readonly string GeneralName = "Caltetia";
    /// <summary>
    /// Both StopCaltetiaSecService versions compare this name ordinally and case-sensitively, and
    /// the service sets it as its ServiceName.
    /// </summary>
    public static readonly string ServiceName = "CaltetiaSecService";
    public static readonly string ApplicationNameCALTETIASecServiceInstaller = "CALTETIA Sec Service Installer";
    public static readonly string DeactivateSecurity = "DeactivateSecurity";

    /// <summary>
    /// GetCaltetiaSecServiceConfig joins this name to the given folder or the base folder; the
    /// setup dialog's version uses it only when no file name is passed.
    /// </summary>
    public static readonly string CaltetiaSecConfig = "CALTETIASecService.exe.config";
    public static readonly string SetupLogName = "CALTETIASecSetup.log";
    /// <summary>
    /// This is a relative path with a trailing backslash; GetDefaultInstallDirectory puts it under
    /// Program Files (x86) on 64-bit Windows.
    /// </summary>
    public static readonly string DefaultInstallPath = @"Mivatec Rallelin\CaltetiaSecService\";
    public static readonly string LineBreak = "\r\n";

    /// <summary>
    /// HH is the 24-hour clock, and the year-first order makes log lines sort by time as text.
    /// </summary>
    public static readonly string LogDateTimeFormatString = "yyyy-MM-dd HH:mm:ss";
    // Logger cuts 12 characters ("yyyyMMdd" and ".log") off a log file name.
    public static readonly string LogFileNameDateFormatString = "yyyyMMdd";
    public static readonly string LogExtension = ".log";

    /// <summary>
    /// The secret and the salt are read once into static fields of CaltetiaCryptography; the salt
    /// is turned into UTF-16 bytes before key derivation.
    /// </summary>
    public static readonly string CryptographySecret = "<CRYPTOGRAPHY_SECRET_PLACEHOLDER>";
    public static readonly string CryptographySalt = "<CRYPTOGRAPHY_SALT_PLACEHOLDER>";

    // Webservice URLs are "host:port".
    public static readonly string PortDivider = ":";
    public static readonly string PointDivider = ".";
    /// <summary>
    /// A valid port lies from 1 to 65535 inclusive, so 0 is outside this range.
    /// </summary>
    public static readonly int MinPort = 1;
    public static readonly int MaxPort = 65535;

    // Parameter names the install host hands to the installer.
    public static readonly string CONST_PARAM_INSTALL_DIR = "installdir";
    public static readonly string CONST_PARAM_INSTALL_WS_URL = "webserviceurl";
    public static readonly string CONST_PARAM_LICENCE_SERVER_URL = "licenceserverurl";

    public static readonly string POPUP_ERROR_RESULT_TITLE = "The CALTETIA Sec service could not be configured. ";
    public static readonly string POPUP_ERROR_RESULT_HEADER = "CALTETIA Sec setup error";
    public static readonly string POPUP_EXCLAMATION_RESULT_HEADER = "CALTETIA Sec setup warning";
    public static readonly string POPUP_ERROR_RESULT_FOOTER = "The settings could not be written to the configuration file.";
    public static readonly string POPUP_ERROR_RESULT_FOOTER_DETAILS = "An error occurred while writing the configuration file; see the setup log.";
    public static readonly string POPUP_ERROR_RESULT_FOOTER_DETAILS_NA = "No installation folder was given, so the configuration file could not be found.";
    public static readonly string errMsgWebserviceEmpty = "The webservice URL is empty.";
    public static readonly string errMsgWebserviceLicenceServerEmpty = "The licence server URL is empty.";

    /// <summary>
    /// The member names double as appSettings keys through ToString.
    /// </summary>
    public enum ConfigKey
    {
      /// <summary>
      /// Renaming a member changes its appSettings key, so values already stored under the old name
      /// are no longer found.
      /// </summary>
      LastState, WebserviceUrl, LicenceServerUrl, DisabledAdapters, WebserviceReachRetry, WebserviceReachDelay,
      UserSpecificUdpPort, UserSpecificPort, CheckUserSpecificPortWhitelist, CheckUserSpecificPortBlacklist
    }

    public static class PowerShellScript
    {
      public static readonly string GetNetAdaptersScript = "Get-NetAdapterBinding";
      public static readonly string DisableNetAdapterBindingScript = "Disable-NetAdapterBinding";
      public static readonly string EnableNetAdapterBindingScript = "Enable-NetAdapterBinding";
      public static readonly string ComponentIDParameter = "ComponentID";
      public static readonly string PassThruParameter = "PassThru";
      public static readonly string NameParameter = "Name";
    }
  }

  public static class Messages
  {
    public static readonly string LoggerLogFilenameEmpty = "The log file name or the log folder is empty.";
  }
}
