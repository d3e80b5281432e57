/*
 * Fixed names, paths and config keys shared across the setup: the registry location of the
 * existing service's image path, the config, log and MSI file names, and the install folder under
 * Program Files.
 */
namespace CaltetiaSecSetupDialog
{
    public static class Constants
    {
        #region Names and Paths
        public static readonly string CaltetiaSecServiceRegistryKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\CaltetiaSecService";
        /// <summary>
        /// ImagePath may hold the executable path wrapped in quotes, which PrepareCaltetiaSecInstall
        /// strips.
        /// </summary>
        public static readonly string CaltetiaSecServiceRegistryValueName = "ImagePath";

        /// <summary>
        /// Name of used config file
        /// </summary>
        public static readonly string CaltetiaSecConfig = "CALTETIASecService.exe.config";

        /// <summary>
        /// Name of the Setup-Log file
        /// </summary>
        public static readonly string SetupLogName = "CALTETIASecSetup.log";

        /// <summary>
        /// Line break
        /// </summary>
        public static readonly string LineBreak = "\r\n";

        /// <summary>
        /// Default installation path of CALTETIA Sec
        /// </summary>
        public static readonly string DefaultInstallPath = @"Mivatec Rallelin\CaltetiaSecService\";
        #endregion

        /// <summary>
        /// MSI Installer File Name
        /// </summary>
        public static readonly string CaltetiaSecMsi = "CaltetiaSecServiceSetup.msi";

        /// <summary>
        /// The member names double as appSettings keys through ToString, so renaming one changes
        /// the key that is read.
        /// </summary>
        public enum ConfigKey
        {
            KioskUser, Hostname
        }
    }
}
