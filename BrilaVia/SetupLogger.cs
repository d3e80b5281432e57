/*
 * Appends timestamped setup log lines to a file under the install directory, finding a default
 * directory when none is set and caching the file path after the first write. Failures to write,
 * or a missing directory, produce a message box shown only for the first failure. Intern builds
 * log plain text and show details, while others log encrypted text.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace BrilaVia
{
  public static class SetupLogger
  {
    private static string fullLogPath;
    /// <summary>
    /// Cleared once a message box is shown, so later failures stay silent.
    /// </summary>
    private static bool firstMessage = true;
    public static string InstallDir { get; set; }
    public static void WriteTestOrEncryptedLog(string text)
    {
      if (Logger.IsIntern)
      {
        WriteLog(text);
        return;
      }
      WriteLog(CaltetiaCryptography.EncryptToString(text));

    }
    public static void WriteLog(string text)
    {
      string encryptMsg = "There is a problem :-(" 
        + Environment.NewLine + "Please send us the file CaltetiaSetup.log, which is shown below:" 
        + Environment.NewLine;

      string returnMsg = string.Empty;

      try
      {
        if (string.IsNullOrWhiteSpace(InstallDir))
        {
          InstallDir= Common.GetDefaultInstallDirectory();
        }
        if (!string.IsNullOrWhiteSpace(InstallDir))
        {
          // Cached on first use, so a later change to InstallDir does not move the log.
          fullLogPath = fullLogPath ?? Path.Combine(InstallDir, Constants.SetupLogName);

          string newLog = string.Format("{0}; {1}; {2}", DateTime.Now.ToString(Constants.LogDateTimeFormatString), text, Environment.NewLine);
          var errorMessage = Common.Write2File(fullLogPath, newLog);

          if (!string.IsNullOrWhiteSpace(errorMessage))
          {
            // Only intern builds see the log line and the write error.
            returnMsg = Logger.IsIntern ? newLog + Constants.LineBreak + encryptMsg + Constants.LineBreak + errorMessage : encryptMsg;
          }
        }
        else
        {
          returnMsg = encryptMsg + Constants.LineBreak + "but there is no installation path to create a logfile!";
        }
        return;

      }
      catch (Exception ex)
      {
        returnMsg = Logger.IsIntern ? encryptMsg + ex.ToString() : encryptMsg + Constants.LineBreak + "There is an exception!";
        return;
      }
      finally
      {
        // Runs after both returns, so text set in try or catch is shown here.
        if (!string.IsNullOrWhiteSpace(returnMsg) && firstMessage)
        {
          firstMessage = false;

          MessageBox.Show(returnMsg,
              "Setup Info",
              MessageBoxButtons.OK,
              MessageBoxIcon.Error,
              MessageBoxDefaultButton.Button1,
              MessageBoxOptions.DefaultDesktopOnly);
        }
      }
    }
  }
}
