/*
 * Appends timestamped lines to a setup log in the install folder, optionally passing the text
 * through CaltetiaCryptography first. The folder defaults to the Program Files location until
 * InstallDir is set, and a failed write shows at most one error box per run.
 */
using System;
using System.IO;
using System.Windows.Forms;
using static CaltetiaSecSetupDialog.Constants;

namespace CaltetiaSecSetupDialog
{
    public static class SetupLogger
    {
        private static string logPath;
        /// <summary>
        /// Cleared after the first error box, so later failures stay silent.
        /// </summary>
        private static bool showSetupLogError = true;
        public static string InstallDir { get; set; }

        /// <summary>
        /// writes encrypted log of text using pre-defined keys
        /// </summary>
        /// <param name="text"></param>
        public static void WriteEncryptedLog(string text)
        {
            // Only the Base64 ciphertext reaches the file.
            WriteLog(CaltetiaCryptography.EncryptToString(text));
        }

        /// <summary>
        /// writes log in "InstallDir/CaltetiaSecSetup.log" as [timestamp] text
        /// </summary>
        /// <param name="text">log text</param>
        public static void WriteLog(string text)
        {
            // Fehlercodes
            // 001: Kein Installationsverzeichnis gegeben
            // 004: Unbestimmter Fehlercode

            var errorMsg = "Setup-Log konnte nicht geschrieben werden. ";
            var errorToShow = "";

            try
            {
                // Because of this fallback, the default folder is created, if needed, even before
                // the dialog picks a folder.
                if (string.IsNullOrWhiteSpace(InstallDir))
                    InstallDir = Common.GetDefaultInstallDirectory();

                if (!string.IsNullOrWhiteSpace(InstallDir))
                {
                    if (!Directory.Exists(InstallDir))
                    {
                        Directory.CreateDirectory(InstallDir);
                    }

                    // The path is fixed on the first write and reused afterwards, so a later
                    // change of InstallDir does not move the log.
                    logPath = logPath ?? Path.Combine(InstallDir, SetupLogName);

                    // Each entry is the local time in yyyy-MM-dd HH:mm:ss form in brackets,
                    // followed by the text and a line break.
                    var content = $"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}] {text}{Environment.NewLine}";
                    var writeError = Common.Write2File(logPath, content);

                    // Write2File reports a failure by returning the exception message rather than
                    // throwing.
                    if (!string.IsNullOrWhiteSpace(writeError))
                    {
                        errorToShow = errorMsg + LineBreak + writeError;
                    }
                }
                else
                {
                    errorToShow = errorMsg + "[Fehlercode 001]";
                }
            }
            catch (Exception ex)
            {
                errorToShow = errorMsg + "[Fehlercode 004]" + LineBreak + ex.Message;
            }
            finally
            {
                // display error message only for the first error occurrence
                if (!string.IsNullOrWhiteSpace(errorToShow) && showSetupLogError)
                {
                    showSetupLogError = false;
                    MessageBox.Show(errorToShow,
                                    @"Fehler in Setup-Log", MessageBoxButtons.OK,
                                    MessageBoxIcon.Error, MessageBoxDefaultButton.Button1,
                                    MessageBoxOptions.DefaultDesktopOnly);
                }
            }
        }
    }
}
