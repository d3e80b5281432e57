/*
 * Runs as the setup custom action for the service. Before install and before uninstall it stops
 * the service and then runs a shell command whose text is fetched by numeric key from
 * StringDecryptor. After install it reads the install directory and two URLs from the installer
 * context and writes the URLs into the installed service's config. When both writes succeed, it
 * checks for blank URLs and probes the licence server, warning the user in message boxes. Each
 * hook catches its own exceptions and shows or logs them instead of passing them back to the
 * installer.
 */
using BrilaVia;
using SecurityManagement;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace CALTETIASecServiceInstaller
{
    /// <summary>
    /// RunInstaller(true) marks this Installer subclass to be invoked when the assembly is
    /// installed through the installer tooling.
    /// </summary>
    [RunInstaller(true)]
    public class SetupInstaller : Installer
    {
        /// <summary>
        /// Designer-style container created in InitializeComponent and released in Dispose.
        /// </summary>
        private IContainer components;

        public SetupInstaller()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The base call sits inside the try, so a failure there is logged instead of thrown.
        /// </summary>
        protected override void OnBeforeInstall(IDictionary savedState)
        {
            try
            {
                base.OnBeforeInstall(savedState);

                // stop the CALTETIASecService anyway if its running; exception in silent mode because of unknown service
                string stopStartServiceMessage = null;
                // The stop has its own try, so a failed stop does not skip the command that
                // follows.
                try
                {
                    Common.StopCaltetiaSecService(ref stopStartServiceMessage);
                }
                catch (Exception installationException)
                {
                    SetupLogger.WriteTestOrEncryptedLog(installationException.ToString());
                }

                // Runs the looked-up command text; its outcome is not checked here.
                CmdHelper.ExecuteCommand(StringDecryptor.LookupString(2038726385));
            }
            catch (Exception installException)
            {
                // Failures from the base call or the command go to the plain log through WriteLog.
                SetupLogger.WriteLog(installException.ToString());
            }
        }

        protected override void OnAfterInstall(IDictionary savedState)
        {
            try
            {
                // The three values start empty, and each parameter read below has its own catch.
                // One failed read leaves only that value empty, and the other two are still read.
                string installDir = string.Empty;
                string webserviceUrl = string.Empty;
                string licenceServerUrl = string.Empty;

                try
                {
                    // A missing key can still yield null here rather than an exception; the
                    // IsNullOrWhiteSpace checks downstream treat null and empty alike.
                    installDir = Context.Parameters[Constants.CONST_PARAM_INSTALL_DIR];
                }
                catch
                {
                    // ignore any exception
                }

                try
                {
                    webserviceUrl = Context.Parameters[Constants.CONST_PARAM_INSTALL_WS_URL];
                }
                catch
                {
                    // ignore any exception
                }

                try
                {
                    licenceServerUrl = Context.Parameters[Constants.CONST_PARAM_LICENCE_SERVER_URL];
                }
                catch
                {
                    // ignore any exception
                }

                // Assigned even when blank; UpdateConfigSettings is what rejects a blank
                // directory.
                SetupLogger.InstallDir = installDir;

                // edit the config settings of installed CALTETIASecService
                UpdateConfigSettings(installDir, webserviceUrl, licenceServerUrl);
            }
            catch (Exception installException)
            {
                // inform the end user that there was an error
                string errorMessage = Constants.POPUP_ERROR_RESULT_TITLE + installException.Message;
                // DefaultDesktopOnly shows the box on the active desktop, because the installer
                // has no owner window to attach it to.
                MessageBox.Show(errorMessage, Constants.POPUP_ERROR_RESULT_HEADER, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);

                // write error message to log file
                SetupLogger.WriteLog(errorMessage);
                SetupLogger.WriteTestOrEncryptedLog(installException.ToString());
            }
            
            // Called outside the try, so the base hook runs whether or not the config update
            // threw.
            base.OnAfterInstall(savedState);
        }

        /// <summary>
        /// Same stop-then-command sequence as OnBeforeInstall, but with a different lookup key, and
        /// the outer failures go to WriteTestOrEncryptedLog.
        /// </summary>
        protected override void OnBeforeUninstall(IDictionary savedState)
        {
            try
            {
                base.OnBeforeUninstall(savedState);

                // Stop the CALTETIASecService anyway if its running
                string stopStartServiceMessage = null;
                try
                {
                    Common.StopCaltetiaSecService(ref stopStartServiceMessage);
                }
                catch (Exception installationException)
                {
                    SetupLogger.WriteTestOrEncryptedLog(installationException.ToString());
                }

                CmdHelper.ExecuteCommand(StringDecryptor.LookupString(2038726584));
            }
            catch (Exception installException)
            {
                SetupLogger.WriteTestOrEncryptedLog(installException.ToString());
            }
        }

        // Description: Method that updates the config settings of installed CALTETIASecService
        private void UpdateConfigSettings(string installDir, string webserviceUrl, string licenceServerUrl)
        {
            // messagebox header
            string popupMessageHeader = Constants.POPUP_ERROR_RESULT_TITLE + Environment.NewLine + Constants.POPUP_ERROR_RESULT_HEADER;

            // Each SetConfigValue call reports its detail text through its own ref message.
            string webserviceMessage = null;
            bool webserviceResult;

            string licenceServerMessage = null;
            bool licenceServerResult;

            try
            {
                // A blank or null directory skips both writes and shows the "details not
                // available" warning instead.
                if (!string.IsNullOrWhiteSpace(installDir)) {
                    // set the passed settings
                    webserviceResult = Common.SetConfigValue(Common.GetCaltetiaSecServiceConfig(installDir), Constants.ConfigKey.WebserviceUrl, webserviceUrl, ref webserviceMessage);
                    // Both writes are attempted even if the first one fails, and each call fetches
                    // the config again through GetCaltetiaSecServiceConfig.
                    licenceServerResult = Common.SetConfigValue(Common.GetCaltetiaSecServiceConfig(installDir), Constants.ConfigKey.LicenceServerUrl, licenceServerUrl, ref licenceServerMessage);

                    // Both results are already computed, so the non-short-circuit & only combines
                    // them. For example, true & false gives false, which shows the warning and
                    // logs both messages joined together.
                    if (!(webserviceResult & licenceServerResult)) // error
                    {
                        // popup error message
                        string popupMessage = popupMessageHeader + Constants.LineBreak + Constants.POPUP_ERROR_RESULT_FOOTER;
                        // A failed write gets the warning icon and exclamation header; a thrown
                        // exception gets the error icon in the catch below.
                        MessageBox.Show(popupMessage, Constants.POPUP_EXCLAMATION_RESULT_HEADER, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);

                        // log error message
                        SetupLogger.WriteLog(popupMessage);
                        SetupLogger.WriteTestOrEncryptedLog(webserviceMessage + licenceServerMessage);
                    }
                    else // success => check the passed settings
                    {
                        // The URL checks run only after both values were written successfully.
                        SpecialTestHandler(webserviceUrl, licenceServerUrl);
                    }
                }
                else
                {
                    // popup error message
                    string popupMessage = popupMessageHeader + Constants.LineBreak + Constants.POPUP_ERROR_RESULT_FOOTER_DETAILS_NA;
                    MessageBox.Show(popupMessage, Constants.POPUP_EXCLAMATION_RESULT_HEADER, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);

                    // log error message
                    SetupLogger.WriteLog(popupMessage);
                }
            }
            catch (Exception configException)
            {
                // popup error message
                string popupMessage = popupMessageHeader + Constants.LineBreak + Constants.POPUP_ERROR_RESULT_FOOTER_DETAILS;
                MessageBox.Show(popupMessage, Constants.POPUP_ERROR_RESULT_HEADER, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);

                // log error message
                SetupLogger.WriteLog(popupMessage);
                SetupLogger.WriteTestOrEncryptedLog(configException.ToString());
            }
        }

        // Description: Method that warns the end user about missing settings or an unreachable licence server
        private void SpecialTestHandler(string passedWebserviceUrl, string passedLicenceServerUrl)
        {
            string popupMessage;
            string missingSettingsMessage;
            string applicationName = Constants.ApplicationNameCALTETIASecServiceInstaller;
            // The two looked-up strings, joined by a newline, serve as a composite format
            // template, which string.Format fills with the collected problem lines.
            popupMessage = StringDecryptor.LookupString(2038725667) + Environment.NewLine + StringDecryptor.LookupString(2038725721);

            try
            {
                // Each detected problem appends one line ending in LineBreak. If nothing is
                // appended, the user sees no popup.
                missingSettingsMessage = string.Empty;

                // A blank web service URL is only reported; it is not probed.
                if (string.IsNullOrWhiteSpace(passedWebserviceUrl))
                {
                    missingSettingsMessage = missingSettingsMessage + Constants.errMsgWebserviceEmpty + Constants.LineBreak;
                }

                if (string.IsNullOrWhiteSpace(passedLicenceServerUrl))
                {
                    missingSettingsMessage = missingSettingsMessage + Constants.errMsgWebserviceLicenceServerEmpty + Constants.LineBreak;
                }
                else
                {
                    string reachableMessage = string.Empty;
                    // Only the host part of the licence server URL is probed. A blank host is
                    // reported the same way as an unreachable one.
                    string licenceServerHost = WebserviceManagement.GetHostnameOfWebservice(passedLicenceServerUrl);

                    if (string.IsNullOrWhiteSpace(licenceServerHost) || !WebserviceManagement.IsWebserviceReachable(licenceServerHost, out reachableMessage, false, false))
                    {
                        missingSettingsMessage = missingSettingsMessage + StringDecryptor.LookupString(2038725940) + Constants.LineBreak;
                    }
                }

                // Formatting and the popup happen only when at least one line was added. For
                // example, if both URLs are blank, the message gets two lines and the probe is
                // skipped.
                if (!string.IsNullOrEmpty(missingSettingsMessage))
                {
                    // popup warning message
                    popupMessage = string.Format(popupMessage, missingSettingsMessage);
                    MessageBox.Show(popupMessage, applicationName, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);

                    // log warning message
                    SetupLogger.WriteLog(popupMessage);
                }
            }
            catch (Exception testException)
            {
                // popup error message
                popupMessage = string.Format(popupMessage, string.Empty) + Constants.LineBreak + StringDecryptor.LookupString(2038725253);
                // In the catch, the template is filled with an empty string and another looked-up
                // line is appended after it.
                MessageBox.Show(popupMessage, applicationName, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);

                // log error message
                SetupLogger.WriteLog(popupMessage);
                // The full exception text is written only to WriteTestOrEncryptedLog; the popup
                // text goes to WriteLog.
                SetupLogger.WriteTestOrEncryptedLog(testException.ToString());
            }
        }

        /// <summary>
        /// Disposes the container only on explicit disposal, then always defers to the base
        /// Installer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Gives components a value, so Dispose has something to release.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
        }
    }
}
