/*
 * Tests the setup dialog's helpers: reading appSettings from the service's old config file, the
 * encrypted setup log, appending to files and running shell commands. xUnit makes a new instance
 * per test, so each test gets a fresh temp folder. The constructor also makes that folder the
 * setup log's InstallDir. The encryption test sets the private AES_Key to null by reflection and
 * puts it back in finally. The command test puts a cmd.exe script first on PATH and restores PATH
 * afterwards.
 */
using System;
using System.IO;
using CaltetiaSecSetupDialog;
using Xunit;
using DialogCommon = CaltetiaSecSetupDialog.Common;

namespace Security.Tests
{
    public class SetupDialogTests
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public SetupDialogTests()
        {
            Directory.CreateDirectory(dir);
            SetupLogger.InstallDir = dir;
        }

        [Fact]
        public void ReadsKioskUserAndHostnameFromOldConfig()
        {
            File.WriteAllText(Path.Combine(dir, "CALTETIASecService.exe.config"),
                "<configuration><appSettings><add key=\"KioskUser\" value=\"kiosk\" /></appSettings></configuration>");

            // With one argument, the call opens the default config name in dir. A key the file
            // lacks gives null.
            var config = DialogCommon.GetCaltetiaSecServiceConfig(dir);
            Assert.Equal("kiosk", DialogCommon.GetConfigValue(config, Constants.ConfigKey.KioskUser));
            Assert.Null(DialogCommon.GetConfigValue(config, Constants.ConfigKey.Hostname));

            File.WriteAllText(Path.Combine(dir, "_CALTETIASecService.exe.config"),
                "<configuration><appSettings><add key=\"Hostname\" value=\"db01\" /></appSettings></configuration>");
            // The second argument picks another file name in the same folder.
            config = DialogCommon.GetCaltetiaSecServiceConfig(dir, "_CALTETIASecService.exe.config");
            Assert.Equal("db01", DialogCommon.GetConfigValue(config, Constants.ConfigKey.Hostname));
        }

        [Fact]
        public void FailingEncryptionOfTheSetupLogThrowsOnce()
        {
            var key = typeof(CaltetiaCryptography).GetField("AES_Key", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            object keyBefore = key.GetValue(null);
            key.SetValue(null, null); // every key derivation fails, the logging of that failure too
            try
            {
                // With no key, WriteEncryptedLog lets an ArgumentNullException out to the caller.
                Assert.Throws<ArgumentNullException>(() => SetupLogger.WriteEncryptedLog("setup step failed"));
            }
            finally
            {
                key.SetValue(null, keyBefore);
            }
        }

        [Fact]
        public void Write2FileAppends()
        {
            string file = Path.Combine(dir, "out.txt");
            // Null means success. The second write appends, which gives "ab".
            Assert.Null(DialogCommon.Write2File(file, "a"));
            Assert.Null(DialogCommon.Write2File(file, "b"));
            Assert.Equal("ab", File.ReadAllText(file));
            // A missing folder is not created; the call returns a non-null error instead of
            // throwing.
            Assert.NotNull(DialogCommon.Write2File(Path.Combine(dir, "missing", "out.txt"), "c"));
        }

        [Fact]
        public void ExecuteCommandReportsOutputAndNonZeroExit()
        {
            // cmd.exe is Windows' own; here a shell script of that name on PATH runs the command after "/c".
            string cmd = Path.Combine(dir, "cmd.exe");
            // shift drops the /c and the rest runs through sh -c. chmod makes the script
            // executable so the process can be started.
            File.WriteAllText(cmd, "#!/bin/sh\nshift\nexec sh -c \"$*\"\n");
            System.Diagnostics.Process.Start("chmod", "+x " + cmd).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + path);
            try
            {
                // No output gives the empty string, and output gets the "output>>" prefix. A
                // non-zero exit is reported as its code instead of any output.
                Assert.Equal("", DialogCommon.ExecuteCommand("true"));
                Assert.Equal("output>>hi", DialogCommon.ExecuteCommand("echo hi"));
                Assert.Equal("ExitCode: 3", DialogCommon.ExecuteCommand("exit 3"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }
    }
}
