/*
 * Runs the whole upgrade or fresh install as soon as the form is shown, then closes the form. It
 * finds any existing CaltetiaSecService, reads its folder from the service's registry image path, and
 * stops it. It carries the kiosk user and database host name over from the old config file or its
 * underscore-prefixed backup, and removes the installed product by its MSI product code. It then
 * runs the bundled MSI with those values as properties, while each step updates the status label,
 * the log and a progress bar that advances in steps of 20 up to 100.
 */
using System;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CaltetiaSecSetupDialog
{
    public partial class CaltetiaSecSetupDialog : Form
    {
        /// <summary>
        /// Folder of the installed service or the default install folder. It is set before any
        /// config is read and is passed to the MSI as TARGETDIR.
        /// </summary>
        private string installPath;
        /// <summary>
        /// kioskUser and hostName stay null unless GetConfigValues reads them; a null value becomes
        /// an empty MSI property.
        /// </summary>
        private string kioskUser;
        private string hostName;

        /// <summary>
        /// Progress increment; the five stages set the bar to 20, 40, 60, 80 and 100 within its 0
        /// to 100 range.
        /// </summary>
        private readonly int stepSize = 20;

        public CaltetiaSecSetupDialog()
        {
            InitializeComponent();

            lblStatus.Text = "Installation wird vorbereitet";

            pBInstall.Maximum = 100;
            pBInstall.Minimum = 0;
            pBInstall.Value = 0;
            pBInstall.Step = 1;
        }

        /// <summary>
        /// The install runs synchronously on the UI thread once the form is first displayed, and it
        /// closes the form when it ends.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            PrepareCaltetiaSecInstall();
        }

        private void PrepareCaltetiaSecInstall()
        {
            try
            {
                // True only when the service exists and its image path was read from the registry;
                // it selects the upgrade path, which includes the uninstall.
                bool registryResult = false;

                SetAndLogStatus("Vorbereitung der CALTETIA Sec Installation gestartet");

                if (Common.DoesCaltetiaSecServiceExist())
                {
                    SetupLogger.WriteLog("CALTETIA Sec Service ist bereits installiert");

                    try
                    {
                        // Registry.GetValue returns null when the key is missing, so ToString
                        // throws and the catch falls back to the default folder. A missing value
                        // name yields the empty default instead.
                        installPath = Registry.GetValue(Constants.CaltetiaSecServiceRegistryKey, Constants.CaltetiaSecServiceRegistryValueName, "").ToString();

                        // remove quotes if locations contains spaces
                        if (installPath.Contains("\""))
                        {
                            installPath = installPath.Replace("\"", "");
                        }

                        registryResult = true;
                    }
                    catch (Exception ex)
                    {
                        SetupLogger.WriteLog("Error beim Auslesen des Registry Keys");
                        SetupLogger.WriteEncryptedLog(ex.ToString());
                        installPath = Common.GetDefaultInstallDirectory();
                    }
                    finally
                    {
                        // Stopping runs in finally, so an existing service is stopped whether or
                        // not its path could be read. A failed stop is only logged, and the
                        // install continues.
                        if (!Common.StopCaltetiaSecService(out string stopErrorMsg))
                        {
                            SetupLogger.WriteLog("CALTETIA Sec Service konnte nicht gestoppt werden");
                            SetupLogger.WriteEncryptedLog(stopErrorMsg);
                        }
                    }
                }
                else
                {
                    installPath = Common.GetDefaultInstallDirectory();
                }

                // The image path names the executable, so its folder is taken.
                // "C:\Apps\CaltetiaSecService\CALTETIASecService.exe" becomes "C:\Apps\CaltetiaSecService", and
                // the default folder loses only its trailing backslash.
                installPath = !string.IsNullOrWhiteSpace(installPath) ? Path.GetDirectoryName(installPath) : Common.GetDefaultInstallDirectory();
                SetupLogger.WriteLog($"Verwendetes Installationsverzeichnis: {installPath}");
                SetupLogger.InstallDir = installPath;

                // CALTETIA SEC already there
                if (registryResult)
                {
                    SetAndLogStatus("Frühere Version des CALTETIA Sec gefunden, Konfiguration wird übernommen");
                    pBInstall.Value = stepSize;
                    // Incomplete values do not stop the upgrade; the uninstall still runs and the
                    // MSI receives whatever was read.
                    if (!GetConfigValues())
                        SetupLogger.WriteLog("Installation wird ohne Werte der früheren Konfiguration ausgeführt");

                    //Uninstall Previous Version of CALTETIA Sec
                    UninstallCaltetiaSec();

                }
                else // normal installation process
                {
                    SetAndLogStatus("Neuinstallation des CALTETIA Sec");
                    pBInstall.Value = stepSize;

                    // With no service present, a config left in the install folder is preferred
                    // over the underscore-prefixed copy that BackupConfigFile writes.
                    if (File.Exists(Path.Combine(installPath, Constants.CaltetiaSecConfig)))
                    {
                        SetAndLogStatus("Frühere Konfigurationsdatei gefunden, Konfiguration wird übernommen");
                        if (!GetConfigValues())
                            SetAndLogStatus("Installation wird ohne Werte der früheren Konfiguration ausgeführt");
                    }
                    else if (File.Exists(Path.Combine(installPath, $"_{Constants.CaltetiaSecConfig}")))
                    {
                        SetAndLogStatus("Sicherung der Konfigurationsdatei gefunden, Konfiguration wird übernommen");
                        if (!GetConfigValues(true))
                            SetAndLogStatus("Installation wird ohne Werte der Sicherung ausgeführt");
                    }

                    // The bar moves to 60 whether or not a config was found, the same point the
                    // upgrade path reaches after uninstalling.
                    pBInstall.Value = 3 * stepSize;
                }
                // Both paths end here. An exception from the install, such as a missing MSI, is
                // caught below and shown to the user.
                InstallCaltetiaSec();
            }
            catch (Exception ex)
            {
                SetAndLogStatus("Fehler in CALTETIA Sec Setup");
                SetupLogger.WriteEncryptedLog(ex.ToString());
                MessageBox.Show($"Die Installation des CALTETIA Sec konnte nicht durchgeführt werden:{Constants.LineBreak}{ex.Message}", @"Fehler in Installation des CALTETIA Sec", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
            }
            finally
            {
                // Closing the main form ends Application.Run, so the program exits after every
                // outcome.
                Close();
            }
        }

        /// <summary>
        /// gets config values of CaltetiaSecService.exe.config
        /// <paramref name="fromBackup"></paramref>
        /// if true get config values from backup of CaltetiaSecService.exe.config
        /// </summary>
        /// <returns>true, if values are read, false otherwise</returns>
        private bool GetConfigValues(bool fromBackup = false)
        {
            try
            {
                bool success = false;
                // The backup copy carries the same file name with a leading underscore.
                string configFileName = fromBackup ? $"_{Constants.CaltetiaSecConfig}" : Constants.CaltetiaSecConfig;

                var config = Common.GetCaltetiaSecServiceConfig(installPath, configFileName);
                kioskUser = Common.GetConfigValue(config, Constants.ConfigKey.KioskUser);
                config = Common.GetCaltetiaSecServiceConfig(installPath, configFileName);
                hostName = Common.GetConfigValue(config, Constants.ConfigKey.Hostname);

                // Only null counts as missing, so an empty value in the file is accepted. With
                // both values missing, the message names the kiosk user, then a separator, then
                // the host name.
                var isValidKioskUser = kioskUser != null;
                var isValidHostName = hostName != null;
                if (isValidKioskUser && isValidHostName)
                {
                    success = true;
                }
                else
                {
                    string msg = "Konfiguration konnte nicht vollständig übernommen werden: "
                                 + (isValidKioskUser ? "" : "Name des Kioskusers fehlt" + (isValidHostName ? "" : " ,"))
                                 + (isValidHostName ? "" : "Hostname des Datenbank PCs fehlt");
                    SetAndLogStatus(msg);
                    success = false;
                }

                var configFilePath = config.FilePath;

                // The backup is taken even when values were missing. Only the main file is backed
                // up, never a backup that was read, and File.Copy overwrites an older backup.
                if (!fromBackup)
                {
                    //backup the config file
                    BackupConfigFile(configFilePath);
                }
                // The bar reaches 40 on every path that gets here; an exception skips this and
                // returns false.
                pBInstall.Value = 2 * stepSize;
                return success;
            }
            catch (Exception ex)
            {
                SetupLogger.WriteLog("Error in Sicherung der Konfiguration");
                SetupLogger.WriteEncryptedLog(ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// backup the existing CaltetiaSecConfig as "_" + CaltetiaSecConfig in configFilePath directory
        /// </summary>
        /// <param name="configFilePath">path to CaltetiaSecConfig</param>
        private void BackupConfigFile(string configFilePath)
        {
            try
            {
                // For "C:\Apps\CaltetiaSecService\CALTETIASecService.exe.config" the copy is
                // "C:\Apps\CaltetiaSecService\_CALTETIASecService.exe.config", the name the new-install
                // branch looks for. A failed copy is only logged.
                var backupPath = Path.Combine(Path.GetDirectoryName(configFilePath), "_" + Path.GetFileName(configFilePath));
                File.Copy(configFilePath, backupPath, true);
            }
            catch (Exception ex)
            {
                SetupLogger.WriteLog("Konfigurationsdatei konnte nicht gesichert werden");
                SetupLogger.WriteEncryptedLog(ex.ToString());
            }
        }

        /// <summary>
        /// uninstall CALTETIA Sec msi installer
        /// </summary>
        private void UninstallCaltetiaSec()
        {
            try
            {
                SetAndLogStatus("Frühere Version des CALTETIA Sec wird bereinigt");
                pBInstall.Value = 3 * stepSize;

                var identifyingNumber = string.Empty;
                using (PowerShell powerShell = PowerShell.Create())
                {
                    // Queries installed MSI products through the WMI Win32_Product class, filtered
                    // by product name; the first error the pipeline reports is rethrown.
                    powerShell.AddCommand("get-wmiobject")
                        .AddParameter("Class", "Win32_Product")
                        .AddParameter("Filter", "name ='CaltetiaSecService'");

                    var psObject = powerShell.Invoke();
                    if (powerShell.HadErrors)
                    {
                        throw powerShell.Streams.Error.ElementAt(0).Exception;
                    }

                    // Takes the IdentifyingNumber, the product code, of the first returned product
                    // that has one. With no match, FirstOrDefault is null and the property access
                    // throws; the catch logs it, so no uninstall command runs.
                    identifyingNumber = (psObject.Where(r => r.Properties.Where(p => p.Name == "IdentifyingNumber").Any())
                            .FirstOrDefault().Properties.Where(p => p.Name == "IdentifyingNumber")
                            .Select(p => p.Value).FirstOrDefault()).ToString();
                }

                // msiexec /x removes the product by its code, and /q suppresses its interface. Any
                // output or a non-zero exit code counts as an unclean uninstall, which is logged
                // but does not stop the install.
                var msg = Common.ExecuteCommand($"msiexec /x \"{RemoveQuotes(identifyingNumber)}\" /q");
                var info = string.IsNullOrWhiteSpace(msg) ? "Frühere Version des CALTETIA Sec erfolgreich deinstalliert"
                                                          : "Frühere Version des CALTETIA Sec konnte nicht korrekt deinstalliert werden";
                SetAndLogStatus(info);
                if (!string.IsNullOrWhiteSpace(msg))
                {
                    SetupLogger.WriteLog(msg);
                }
            }
            catch (Exception ex)
            {
                SetupLogger.WriteLog("Error in Uninstall CALTETIA Sec");
                SetupLogger.WriteEncryptedLog(ex.ToString());
            }
        }

        /// <summary>
        /// install CALTETIA Sec msi installer at given location
        /// </summary>
        private void InstallCaltetiaSec()
        {
            SetAndLogStatus("Installation des CALTETIA Sec wird ausgeführt");
            pBInstall.Value = 4 * stepSize;

            // The MSI must sit next to this executable; otherwise the exception ends the setup
            // through the handler in PrepareCaltetiaSecInstall.
            var msiPath = Path.Combine(Common.GetExecutionPath(), Constants.CaltetiaSecMsi);
            if (!File.Exists(msiPath))
                throw new Exception("Entsprechende MSI Datei konnte nicht gefunden werden");

            string quietMode = "";
            var visibleMode = false;

            // When a kiosk user was read, msiexec runs quietly, the form stays visible, and a
            // result box follows. Without one, the form hides, the MSI shows its own interface,
            // and no result box appears.
            if (!string.IsNullOrWhiteSpace(kioskUser))
            {
                quietMode = " /q"; //quiet mode
                visibleMode = true;
            }

            if (!visibleMode)
            {
                Hide();
            }
            // Each value is quoted with any inner quotes removed, and a null value yields an empty
            // string, as in KIOSKUSER="". A full command looks like msiexec /i
            // "C:\Setup\CaltetiaSecServiceSetup.msi" KIOSKUSER="kiosk" HOSTNAME="db01"
            // TARGETDIR="C:\Apps\CaltetiaSecService" /q.
            var msiInstallCommand = $@"msiexec /i ""{RemoveQuotes(msiPath)}"" KIOSKUSER=""{RemoveQuotes(kioskUser)}"" HOSTNAME=""{RemoveQuotes(hostName)}"" TARGETDIR=""{RemoveQuotes(installPath)}""{quietMode}";

            SetupLogger.WriteLog($"Installationsbefehl wird ausgeführt: {msiInstallCommand}");

            var msg = Common.ExecuteCommand(msiInstallCommand);
            var info = string.IsNullOrWhiteSpace(msg) ? "Installation erfolgreich beendet"
                                                      : $"Installation konnte nicht korrekt durchgeführt werden.{Constants.LineBreak}Bitte versuchen Sie es erneut.";

            // On failure the raw command output is logged instead of the user-facing text.
            SetupLogger.WriteLog(string.IsNullOrWhiteSpace(msg) ? info : msg);
            pBInstall.Value = 5 * stepSize;

            if (visibleMode)
            {
                MessageBox.Show(info, @"Installation CALTETIA Sec", MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
            }
        }

        /// <summary>
        /// removes double quotes so a value cannot leave its quoted command argument
        /// </summary>
        private static string RemoveQuotes(string value)
        {
            return value?.Replace("\"", "");
        }

        /// <summary>
        /// set status and log the same
        /// </summary>
        /// <param name="status"></param>
        private void SetAndLogStatus(string status)
        {
            // The label and the setup log receive the same text, so the log mirrors every status
            // the user saw.
            lblStatus.Text = status;
            SetupLogger.WriteLog(status);
        }
    }
}
