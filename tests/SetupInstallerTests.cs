using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BrilaVia;
using CALTETIASecServiceInstaller;
using Xunit;

namespace Security.Tests
{
    // The installer shows message boxes; these tests run under a display (xvfb-run) and confirm each box.
    public class SetupInstallerTests
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public SetupInstallerTests()
        {
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Constants.CaltetiaSecConfig), Path.Combine(dir, Constants.CaltetiaSecConfig));
            // The setup log keeps the folder of its first line for the whole process; start as a new host process would.
            typeof(SetupLogger).GetField("fullLogPath", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        // Runs OnAfterInstall as an install host does, with a Context built from "name=value" arguments,
        // and returns the captions of the message boxes it showed.
        private static List<string> AfterInstall(params string[] arguments)
        {
            var installer = new SetupInstaller { Context = new InstallContext(null, arguments) };
            var captions = new List<string>();
            var done = new ManualResetEvent(false);
            var closer = new Thread(() =>
            {
                while (!done.WaitOne(100))
                {
                    foreach (Form box in Application.OpenForms.Cast<Form>().ToList())
                    {
                        lock (captions) if (!captions.Contains(box.Text)) captions.Add(box.Text);
                        box.BeginInvoke(new Action(box.Close));
                    }
                }
            });
            closer.Start();
            try
            {
                typeof(Installer).GetMethod("OnAfterInstall", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(installer, new object[] { new Hashtable() });
            }
            finally
            {
                done.Set();
                closer.Join();
            }
            return captions;
        }

        private string ConfigValue(Constants.ConfigKey key)
        {
            return Common.GetConfigValue(Common.GetCaltetiaSecServiceConfig(dir), key);
        }

        [Fact]
        public void InstallWritesUrlsIntoTheFoldersConfigAndWarnsOfUnreachableLicenceServer()
        {
            // A port of this machine where nothing listens, taken from a listener that is closed again.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var boxes = AfterInstall("installdir=" + dir, "webserviceurl=127.0.0.1:8443", "licenceserverurl=127.0.0.1:" + closedPort);

            Assert.Equal("127.0.0.1:8443", ConfigValue(Constants.ConfigKey.WebserviceUrl));
            Assert.Equal("127.0.0.1:" + closedPort, ConfigValue(Constants.ConfigKey.LicenceServerUrl));
            Assert.Equal(new[] { Constants.ApplicationNameCALTETIASecServiceInstaller }, boxes);
            Assert.True(File.Exists(Path.Combine(dir, Constants.SetupLogName)));
        }

        [Fact]
        public void WithoutInstallFolderNothingIsWrittenAndTheLogSaysWhy()
        {
            string defaultDir = Common.GetDefaultInstallDirectory();
            Directory.CreateDirectory(defaultDir);

            var boxes = AfterInstall("webserviceurl=127.0.0.1:8443", "licenceserverurl=127.0.0.1:9");

            Assert.Equal("", ConfigValue(Constants.ConfigKey.WebserviceUrl));
            Assert.Equal(new[] { Constants.POPUP_EXCLAMATION_RESULT_HEADER }, boxes);
            Assert.Contains(Constants.POPUP_ERROR_RESULT_FOOTER_DETAILS_NA,
                File.ReadAllText(Path.Combine(defaultDir, Constants.SetupLogName)));
        }
    }
}
