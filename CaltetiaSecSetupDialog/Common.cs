/*
 * Static helpers for the setup dialog: opening a service configuration file from a chosen folder
 * and reading its appSettings keys, finding and stopping the Windows service named CaltetiaSecService,
 * resolving the executable and default install folders, appending text to a file, and running a
 * shell command while capturing its output. Most failures are caught here and reported through
 * SetupLogger.WriteEncryptedLog, so callers get false, null or an empty string instead of an
 * exception. Write2File is the sink behind SetupLogger. ExecuteCommand returns an empty string
 * exactly when the command printed nothing and exited with 0.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.IO;

namespace CaltetiaSecSetupDialog
{
    public static class Common
    {
        #region Methods

        #region External access to ppcsecservice configuration

        /// <summary>
        /// load the CaltetiaSecService configuration from the service Folder
        /// </summary>
        /// <returns>configuration of CaltetiaSecService</returns>
        public static Configuration GetCaltetiaSecServiceConfig(string path = null, string serviceConfigFileName = null)
        {
            // A null file name falls back to the service's own config file name.
            serviceConfigFileName = serviceConfigFileName ?? Constants.CaltetiaSecConfig;

            ExeConfigurationFileMap map = new ExeConfigurationFileMap();
            // A blank path falls back to this program's base folder. A path that names a .config
            // file is cut back to its folder, so for
            // "C:\Apps\CaltetiaSecService\CALTETIASecService.exe.config" only "C:\Apps\CaltetiaSecService" is
            // kept, and the file name comes from serviceConfigFileName.
            if (string.IsNullOrWhiteSpace(path))
            {
                path = AppDomain.CurrentDomain.BaseDirectory;
            }
            else if (path.EndsWith(".config"))
            {
                path = Path.GetDirectoryName(path);
            }

            map.ExeConfigFilename = Path.Combine(path, serviceConfigFileName);

            return ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
        }

        /// <summary>
        /// A missing key makes the indexer return null, so the .Value access throws; that exception
        /// is logged encrypted and turned into false.
        /// </summary>
        public static bool CheckConfigKey(Configuration config, Constants.ConfigKey key)
        {
            try
            {
                var value = config.AppSettings.Settings[key.ToString()].Value;
                return true;
            }
            catch (Exception ex)
            {
                SetupLogger.WriteEncryptedLog(ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Reads a key from the config file next to this executable. Null means the key is absent.
        /// An empty string comes back only if opening the file throws, because GetConfigValue
        /// catches its own errors.
        /// </summary>
        public static string GetCaltetiaSecServiceConfigValue(Constants.ConfigKey key)
        {
            try
            {
                return GetConfigValue(GetCaltetiaSecServiceConfig(null), key);
            }
            catch (Exception ex)
            {
                SetupLogger.WriteEncryptedLog(ex.ToString());
                return "";
            }
        }

        /// <summary>
        /// Checks the key on the given configuration, then reads the value from the same file,
        /// reopened from config.FilePath through GetCaltetiaSecServiceConfig. A missing key or any
        /// exception yields null.
        /// </summary>
        public static string GetConfigValue(Configuration config, Constants.ConfigKey key)
        {
            try
            {
                var configPath = config.FilePath;
                if (CheckConfigKey(config, key))
                {
                    Configuration tmpConfig = GetCaltetiaSecServiceConfig(configPath, Path.GetFileName(configPath));
                    return tmpConfig.AppSettings.Settings[key.ToString()].Value;
                }
            }
            catch (Exception ex)
            {
                SetupLogger.WriteEncryptedLog(ex.ToString());
            }
            return null;
        }

        #endregion

        #region Service Methods

        /// <summary>
        /// stops CaltetiaSecService
        /// </summary>
        /// <param name="msg">Message of Error</param>
        /// <returns>true if successfully</returns>
        public static bool StopCaltetiaSecService(out string msg)
        {
            // Returns true when the service is absent, is not running, or reaches Stopped within
            // 3000 ms. A failed Stop or a WaitForStatus timeout throws, is logged, and comes back
            // as false with the exception text in msg.
            msg = string.Empty;
            ServiceController caltetiaSecService = null;
            try
            {
                if (DoesCaltetiaSecServiceExist(out caltetiaSecService))
                {
                    TimeSpan timeout = TimeSpan.FromMilliseconds(3000);

                    // Only a Running service is stopped; one that is paused or still starting is
                    // left as it is, and the method still reports success.
                    if (caltetiaSecService.Status == ServiceControllerStatus.Running)
                    {
                        caltetiaSecService.Stop();
                        caltetiaSecService.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                SetupLogger.WriteEncryptedLog(ex.ToString());
                msg = ex.ToString();
                return false;
            }
            finally
            {
                caltetiaSecService?.Dispose();
            }
        }

        /// <summary>
        /// checks, if CaltetiaSecService installed
        /// </summary>
        /// <returns>true if installed, false otherwise</returns>
        public static bool DoesCaltetiaSecServiceExist()
        {
            // The initial instance is replaced by the out argument. When no service matches, that
            // argument is null, so Dispose throws and the empty catch absorbs it, and the method
            // still returns false.
            ServiceController caltetiaSecService = new ServiceController();
            try
            {
                return DoesCaltetiaSecServiceExist(out caltetiaSecService);
            }
            finally
            {
                try
                {
                    caltetiaSecService.Dispose();
                }
                catch { }
            }
        }

        /// <summary>
        /// checks, if CaltetiaSecService installed and returns serviceController
        /// </summary>
        /// <param name="caltetiaSecService">instance of CaltetiaSecService serviceController</param>
        /// <returns>true if installed, false otherwise</returns>
        public static bool DoesCaltetiaSecServiceExist(out ServiceController caltetiaSecService)
        {
            // The service name is matched with an ordinal, case-sensitive comparison.
            ServiceController[] services = ServiceController.GetServices();
            caltetiaSecService = services.FirstOrDefault(service => service.ServiceName == "CaltetiaSecService");
            // Only the returned controller stays open.
            foreach (ServiceController service in services)
                if (service != caltetiaSecService) service.Dispose();
            return caltetiaSecService != null;
        }
        #endregion

        #region Directory Paths

        public static string GetExecutionPath()
        {
            // Folder of the running executable; InstallCaltetiaSec looks for the MSI file here.
            return Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        }

        /// <summary>
        /// Returns the default install directory
        /// </summary>
        /// <returns></returns>
        public static string GetDefaultInstallDirectory()
        {
            // On 64-bit Windows the 32-bit Program Files folder is used, otherwise the regular
            // one. The result keeps the constant's trailing backslash.
            return Path.Combine(Environment.Is64BitOperatingSystem
                ? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
                : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Constants.DefaultInstallPath);
        }

        #endregion

        #region File Manipulation

        /// <summary>
        /// writes line of data to file
        /// On success, null will be returned,
        /// otherwise the error message
        /// </summary>
        /// <param name="path"></param>
        /// <param name="content"></param>
        /// <returns></returns>
        public static string Write2File(string path, string content)
        {
            try
            {
                // A missing file is created first and then opened for appending, so existing lines
                // are never overwritten. Success returns null and failure returns only the
                // exception message, with no logging, because SetupLogger itself calls this
                // method.
                if (!File.Exists(path))
                {
                    using (FileStream fs = File.Create(path)) { fs.Dispose(); }
                }

                using (FileStream fs = File.Open(path, FileMode.Append, FileAccess.Write))
                using (var sw = new StreamWriter(fs))
                {
                    sw.Write(content);
                }
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        #endregion

        public static string ExecuteCommand(string command)
        {
            string msg = "";
            // The command runs through cmd.exe /c without a console window. Redirecting both
            // output streams requires UseShellExecute to be false.
            var pInfo = new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c " + command)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            };
            var cmd = System.Diagnostics.Process.Start(pInfo);
            var msgLock = new object();

            // Each non-empty line is appended with an output>> or error>>: prefix and no
            // separator, so the result is one run-on string. The handlers are attached before the
            // asynchronous reads begin, and they run on different threads, so each append locks.
            cmd.OutputDataReceived += (sender, e) => { lock (msgLock) msg += string.IsNullOrEmpty(e.Data) ? "" : "output>>" + e.Data; };
            cmd.BeginOutputReadLine();
            cmd.ErrorDataReceived += (sender, e) => { lock (msgLock) msg += string.IsNullOrEmpty(e.Data) ? "" : "error>>:" + e.Data; };
            cmd.BeginErrorReadLine();
            // The parameterless WaitForExit also waits until the redirected streams are drained,
            // so msg is complete before the exit code is added. No output with exit code 2 gives
            // "ExitCode: 2"; exit code 0 with no output gives an empty string, which callers treat
            // as success.
            cmd.WaitForExit();
            msg += cmd.ExitCode == 0 ? "" : string.Format("ExitCode: {0}", cmd.ExitCode);

            cmd.Close();

            return msg;
        }
        #endregion
    }
}
