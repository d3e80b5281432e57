using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;

namespace BrilaVia
{
  /// <summary>
  /// Static helpers: the CaltetiaSecService configuration file, stopping the service, folders and file writing.
  /// </summary>
  public static class Common
  {
    public static readonly int DefaultWSReachRetry = 3;
    public static readonly int DefaultWSReachDelay = 1; // seconds

    public static bool IsDebug
    {
      get
      {
#if (DEBUG)
        return true;
#else
        return false;
#endif
      }
    }

    /// <summary>
    /// Loads the CaltetiaSecService configuration from the given folder, or from this program's base folder.
    /// </summary>
    public static Configuration GetCaltetiaSecServiceConfig(string path = null)
    {
      if (string.IsNullOrWhiteSpace(path))
      {
        path = AppDomain.CurrentDomain.BaseDirectory;
      }

      var map = new ExeConfigurationFileMap { ExeConfigFilename = Path.Combine(path, Constants.CaltetiaSecConfig) };
      return ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
    }

    /// <summary>
    /// Reads a key from the service's own config file. Null means the key is absent.
    /// </summary>
    public static string GetCaltetiaSecServiceConfigValue(Constants.ConfigKey key)
    {
      try
      {
        return GetConfigValue(GetCaltetiaSecServiceConfig(null), key);
      }
      catch (Exception ex)
      {
        Logger.LogExceptionEncrypted(ex);
        return "";
      }
    }

    /// <summary>
    /// Reads the key from the given configuration. A missing key or any exception yields null.
    /// </summary>
    public static string GetConfigValue(Configuration config, Constants.ConfigKey key)
    {
      try
      {
        var setting = config.AppSettings.Settings[key.ToString()];
        return setting == null ? null : setting.Value;
      }
      catch (Exception ex)
      {
        Logger.LogExceptionEncrypted(ex);
      }
      return null;
    }

    /// <summary>
    /// Sets the appSettings key, adding it when missing, and saves the file.
    /// </summary>
    /// <returns>true if saved; otherwise false with the error in msg</returns>
    public static bool SetConfigValue(Configuration config, Constants.ConfigKey key, string value, ref string msg)
    {
      try
      {
        var settings = config.AppSettings.Settings;
        if (settings[key.ToString()] == null)
        {
          settings.Add(key.ToString(), value);
        }
        else
        {
          settings[key.ToString()].Value = value;
        }
        config.Save(ConfigurationSaveMode.Modified);
        return true;
      }
      catch (Exception ex)
      {
        Logger.LogExceptionEncrypted(ex);
        msg += ex.Message;
        return false;
      }
    }

    public static bool SetCaltetiaSecServiceConfigValue(Constants.ConfigKey key, string value)
    {
      string msg = null;
      return SetConfigValue(GetCaltetiaSecServiceConfig(null), key, value, ref msg);
    }

    /// <summary>
    /// Stops CaltetiaSecService when it exists and runs.
    /// </summary>
    /// <returns>true when the service is absent, not running or stopped within 3000 ms</returns>
    public static bool StopCaltetiaSecService(ref string msg)
    {
      ServiceController[] services = null;
      try
      {
        services = ServiceController.GetServices();
        var caltetiaSecService = services.FirstOrDefault(service => service.ServiceName == Constants.ServiceName);
        if (caltetiaSecService != null && caltetiaSecService.Status == ServiceControllerStatus.Running)
        {
          caltetiaSecService.Stop();
          caltetiaSecService.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMilliseconds(3000));
        }
        return true;
      }
      catch (Exception ex)
      {
        Logger.LogExceptionEncrypted(ex);
        msg = ex.ToString();
        return false;
      }
      finally
      {
        foreach (var service in services ?? new ServiceController[0]) service.Dispose();
      }
    }

    public static string GetExecutionPath()
    {
      return Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
    }

    public static string GetDefaultInstallDirectory()
    {
      return Path.Combine(Environment.Is64BitOperatingSystem
          ? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
          : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Constants.DefaultInstallPath);
    }

    /// <summary>
    /// Appends content to the file, creating it when missing.
    /// </summary>
    /// <returns>null on success, otherwise the error message</returns>
    public static string Write2File(string path, string content)
    {
      try
      {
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

    /// <summary>
    /// false for null or an empty list.
    /// </summary>
    public static bool IsNotNullOrEmptyList<T>(this IEnumerable<T> list)
    {
      return list != null && list.Any();
    }
  }

  public static class CmdHelper
  {
    /// <summary>
    /// Runs the command through cmd.exe /c.
    /// </summary>
    /// <returns>the command's output and errors, and "ExitCode: N" for a non-zero exit; empty on a silent success</returns>
    public static string ExecuteCommand(string command)
    {
      string msg = "";
      var msgLock = new object();
      var pInfo = new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c " + command)
      {
        CreateNoWindow = true,
        UseShellExecute = false,
        RedirectStandardError = true,
        RedirectStandardOutput = true
      };
      using (var cmd = System.Diagnostics.Process.Start(pInfo))
      {
        // the handlers run on different threads
        cmd.OutputDataReceived += (sender, e) => { lock (msgLock) msg += string.IsNullOrEmpty(e.Data) ? "" : "output>>" + e.Data; };
        cmd.BeginOutputReadLine();
        cmd.ErrorDataReceived += (sender, e) => { lock (msgLock) msg += string.IsNullOrEmpty(e.Data) ? "" : "error>>:" + e.Data; };
        cmd.BeginErrorReadLine();
        cmd.WaitForExit();
        msg += cmd.ExitCode == 0 ? "" : string.Format("ExitCode: {0}", cmd.ExitCode);
      }
      return msg;
    }
  }
}
