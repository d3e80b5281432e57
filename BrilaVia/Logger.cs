using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace BrilaVia
{
  public static class Logger
  {
    private static string logFilePath; // includes execution file path
    private static string logFileName; // the log file name with time stamp

    private static string logPath ; // includes filename

    private static DateTime lastLogTime;

    private static readonly string archiveFolderName = "Archive";

    public static bool IsIntern
    {
      get
      {
#if (INTERN) 
        return true;
#else
        return false;
#endif
      }
    }

    /// <summary>
    /// Gets or sets a value indicating whether trace logging is active.
    /// Null activates the default behaviour, which is false.
    /// </summary>
    /// <value>
    ///   <c>true</c> if the current version is in tracing mode or false otherwise; <c>null</c> for default.
    /// </value>
    public static bool ? IsTraceLogActive { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether debug logging is active.
    /// Null activates the default behaviour, which is false.
    /// </summary>
    /// <value>
    ///   <c>true</c> if the current version is active debugging or false otherwise; <c>null</c> for default.
    /// </value>
    public static bool ? IsDebugActive { get; set; }

    /// <summary>
    /// Logs the intern or for others the encrypted debug.
    /// </summary>
    /// <param name="msg">The MSG.</param>
    public static void LogInternOrEncryptedDebug(string msg)
    {
      try
      {
        if (IsIntern)  // Only for development purposes
        {
          LogDebugInternal(string.Format("{0}; {1}; {2}", DateTime.Now.ToString(Constants.LogDateTimeFormatString), msg, Environment.NewLine));
        }
        else
        {
          LogDebugEncrypted(msg);
        }
      }
      catch { }
    }

    public static void LogTrace(string msg)
    {
      try
      {
        if (IsTraceLogActive.Value)
        {
          LogDebugInternal(string.Format("{0}; {1}; {2}", DateTime.Now.ToString(Constants.LogDateTimeFormatString), msg, Environment.NewLine));
        }
      }
      catch
      {
        IsTraceLogActive = false;
      }
    }

    public static void LogDebugEncrypted(string msg)
    {
      if (IsDebugActive.Value)
      {
        var encryptedString = CaltetiaCryptography.EncryptToString(msg);
        if (!string.IsNullOrWhiteSpace(encryptedString))
        {
          LogDebug(encryptedString);
        }
      }
    }

    public static void LogDebug(string msg)
    {
      try
      {
        if (IsDebugActive.Value)
        {
          LogDebugInternal(string.Format("{0}; {1}; {2}", DateTime.Now.ToString(Constants.LogDateTimeFormatString), msg, Environment.NewLine));
        }
      }
      catch
      {
        IsDebugActive = false;
      }
    }

    public static void LogInfoEncrypted(string msg)
    {
      var encryptedString = CaltetiaCryptography.EncryptToString(msg);
      if (!string.IsNullOrWhiteSpace(encryptedString))
      {
        LogInfo(encryptedString);
      }
    }

    public static void LogInfo(string msg)
    {
      LogDebugInternal(string.Format("{0}; {1}; {2}", DateTime.Now.ToString(Constants.LogDateTimeFormatString), msg, Environment.NewLine));
    }

    public static void LogWarningEncrypted(string msg)
    {
      var encryptedString = CaltetiaCryptography.EncryptToString(msg);
      if (!string.IsNullOrWhiteSpace(encryptedString))
      {
        LogWarning(encryptedString);
      }
    }

    public static void LogWarning(string msg)
    {
      LogDebugInternal(string.Format("{0}; {1}; {2}", DateTime.Now.ToString(Constants.LogDateTimeFormatString), msg, Environment.NewLine));
    }

    public static void LogExceptionEncrypted(Exception exception)
    {

      var encryptedString = CaltetiaCryptography.EncryptToString(exception.ToString());
      if (!string.IsNullOrWhiteSpace(encryptedString))
      {
        LogDebugInternal(string.Format("{0}; {1}; {2}", DateTime.Now.ToString(Constants.LogDateTimeFormatString), encryptedString, Environment.NewLine));
      }

    }

    /// <summary>
    /// Logs the general exception.
    /// </summary>
    /// <param name="exception">The exception.</param>
    public static void LogException(Exception exception)
    {
      LogDebugInternal(string.Format("{0}===============;EXCEPTION LOG===================={0}" +
        "Ex-Type:\t{1}{0}" +
        "Message:\t{2}{0}" +
        "Source:\t{3}{0}" +
        "Method:\t{4}{0}" +
        "StackTrace:\t{5}{0}" +
        "Exception:\t{6}{0}" +
        "Time:\t{7}{0}" +
        "===================EXCEPTION LOG====================={0}",
        Environment.NewLine,
        exception.GetType().ToString(),
        exception.Message,
        exception.Source,
        exception.TargetSite,
        exception.StackTrace,
        exception.ToString(),
        DateTime.Now.ToString(Constants.LogDateTimeFormatString)));
    }

    /// <summary>
    /// Logs the debug intern to internal location.
    /// </summary>
    /// <param name="msg">The MSG.</param>
    private static void LogDebugInternal(string msg)
    {
      try
      {
        if (lastLogTime == DateTime.Now.Date)
        {
          logPath = logPath ?? LogFilePath(false);
        }
        else
        {
          logPath = LogFilePath(true);
        }

        var errorMessage = Common.Write2File(logPath, msg);
        if (!string.IsNullOrEmpty(errorMessage))
        {
          throw new Exception(errorMessage);
        }
      }
      catch
      {
        // exception while writing to default path
        // try to write in fallback path
        logPath = LogFilePath();
        Common.Write2File(logPath, msg);
      }
    }

    private static string LogFilePath(bool isNewDay)
    {
      try
      {
        if (isNewDay)
        {
          CleanUpArchiveLogFiles();
          logFileName = null;
          logPath = null;
        }

        lastLogTime = string.IsNullOrWhiteSpace(logFileName) ? DateTime.Now.Date : lastLogTime;

        logFileName = logFileName ?? (Assembly.GetEntryAssembly().GetName().Name + DateTime.Now.ToString(Constants.LogFileNameDateFormatString) + Constants.LogExtension);

        logFilePath = logFilePath ?? Common.GetExecutionPath();

        if (!string.IsNullOrEmpty(logFileName) && !string.IsNullOrEmpty(logFilePath))
        {
          logPath = logPath ?? Path.Combine(logFilePath, logFileName);
        }
        else
        {
          throw new ArgumentException(Messages.LoggerLogFilenameEmpty);
        }

        if (!Directory.Exists(logFilePath))
        {
          Directory.CreateDirectory(logFilePath);
        }
        else
        {
          DeleteTempFiles(logFilePath);
        }

        CopyFilesToArchive();
      }

      catch
      {
        // exception while writing to default path
        // -> try to write in fallback path
        logPath = LogFilePath();

      }

      return logPath;
    }

    public static void DeleteTempFiles(string rootFolderPath)
    {
      // Only this program's own log files
      string pureName = !string.IsNullOrWhiteSpace(logFileName) ? logFileName.Substring(0, logFileName.Length - 12) : Assembly.GetEntryAssembly().GetName().Name;
      string logFilesMask = pureName + "*" + Constants.LogExtension;
      // Root
      foreach (var file in Directory.GetFiles(rootFolderPath, logFilesMask))
      {
        FileInfo fileInfo = new FileInfo(file);
        if (fileInfo.CreationTime < DateTime.Now.AddDays(-3))
        {
          try { fileInfo.Delete(); }
          catch { }
        }
      }

      // Temp
      foreach (var file in Directory.GetFiles(Path.GetTempPath(), logFilesMask))
      {
        FileInfo fileInfo = new FileInfo(file);
        if (fileInfo.CreationTime < DateTime.Now.AddDays(-3))
        {
          try { fileInfo.Delete(); }
          catch { }
        }
      }
    }

    private static string LogFilePath()
    {
      try
      {
        logFilePath = logFilePath ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        if (!Directory.Exists(logFilePath))
        {
          Directory.CreateDirectory(logFilePath);
        }

        string defaultLogFileName = Constants.GeneralName + DateTime.Now.ToString(Constants.LogFileNameDateFormatString) + Constants.LogExtension;

        try
        {
          logFileName = logFileName ?? (Assembly.GetEntryAssembly().GetName().Name + DateTime.Now.ToString(Constants.LogFileNameDateFormatString) + Constants.LogExtension);
        }

        catch { }

        if (!string.IsNullOrWhiteSpace(logFileName))
        {
          return Path.Combine(logFilePath, logFileName);
        }

        return Path.Combine(logFilePath, defaultLogFileName);

      }
      catch
      {
        // exception while writing to fallback path
        // -> try to write in temp path.
        return Path.Combine(System.IO.Path.GetTempPath(), logFileName ?? Constants.GeneralName + Constants.LogExtension);
      }
    }

    public static void CleanUpArchiveLogFiles()
    {
      try
      {
        string archiveFullPath = Path.Combine(logFilePath, archiveFolderName);
        if (Directory.Exists(archiveFullPath))
        {
          string pureName = !string.IsNullOrWhiteSpace(logFileName) ? logFileName.Substring(0, logFileName.Length - 12) : Assembly.GetEntryAssembly().GetName().Name;

          var di = new DirectoryInfo(archiveFullPath);
          var files = di.GetFiles(pureName + "*");
          foreach (FileInfo fi in files)
          {
            try
            {
              if (fi.CreationTime < DateTime.Now.AddDays(-30))
              {
                fi.Delete();
              }
            }
            catch { }
          }
        }
      }
      catch { }
    }

    private static void CopyFilesToArchive()
    {
      try
      {
        string pureName = !string.IsNullOrWhiteSpace(logFileName) ? logFileName.Substring(0, logFileName.Length - 12) : Assembly.GetEntryAssembly().GetName().Name;
        DirectoryInfo di = new DirectoryInfo(logFilePath);
        FileInfo[] FileList = di.GetFiles(pureName + "*" + Constants.LogExtension);

        // Create Archive folder if not exist
        var archivePath = Path.Combine(logFilePath, archiveFolderName);
        if (!Directory.Exists(archivePath))
        {
          Directory.CreateDirectory(archivePath);
        }

        foreach (FileInfo file in FileList)
        {
          if (file.Name != logFileName)
          {
            try
            {
              string targetPath = Path.Combine(archivePath, file.Name);
              File.Move(file.FullName, targetPath);
            }
            catch
            {
            }
          }
        }
      }
      catch
      {
      }
    }

    /// <summary>
    /// Sets the tracing, unless it has already been set.
    /// </summary>
    /// <param name="isTracingActive">Whether tracing should be active.</param>
    public static void SetTracing(bool isTracingActive)
    {
      IsTraceLogActive = IsTraceLogActive.HasValue ? IsTraceLogActive.Value : isTracingActive;
    }
  }
}
