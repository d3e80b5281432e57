/*
 * xUnit tests of the BrilaVia helpers: the encryption round trip and hash, the daily log file and
 * its cleanup, and the setup log. Several tests reach private static fields by reflection and
 * change them for one call. sharedSecret and logFileName are put back in finally blocks so that
 * later tests see the old values. That state belongs to the whole process, so the assembly
 * attribute turns off parallel test runs for every test class here.
 */
using System;
using System.IO;
using System.Reflection;
using BrilaVia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    public class BrilaViaTests
    {
        [Fact]
        public void EncryptDecryptRoundTripAndHash()
        {
            string encrypted = CaltetiaCryptography.EncryptToString("DeactivateSecurity");
            Assert.NotEqual("DeactivateSecurity", encrypted);
            Assert.Equal("DeactivateSecurity", CaltetiaCryptography.DecryptFromString(encrypted));
            // Three bytes are not a valid cipher text, and Decrypt answers null rather than
            // throwing.
            Assert.Null(CaltetiaCryptography.Decrypt(new byte[] { 1, 2, 3 }));

            // The same input gives the same hash and a one-letter change gives another, so the
            // hash is deterministic.
            Assert.Equal(CaltetiaCryptography.GetHashedString("abc"), CaltetiaCryptography.GetHashedString("abc"));
            Assert.NotEqual(CaltetiaCryptography.GetHashedString("abc"), CaltetiaCryptography.GetHashedString("abd"));
            Assert.Equal(16, CaltetiaCryptography.GetHashedString("abc").Length); // 32 bytes of SHA-256 as UTF-16
            // Null input gives the empty string, not an exception.
            Assert.Equal(string.Empty, CaltetiaCryptography.GetHashedString(null));
        }

        [Fact]
        public void FailingEncryptionWhileDebugLoggingGivesNull()
        {
            // sharedSecret is private and static, so it is reached by reflection. Its old value
            // and the debug flag are saved to be put back in finally.
            var secret = typeof(CaltetiaCryptography).GetField("sharedSecret", BindingFlags.NonPublic | BindingFlags.Static);
            object secretBefore = secret.GetValue(null);
            bool? debugBefore = Logger.IsDebugActive;
            secret.SetValue(null, null); // every key derivation fails, the logging of that failure too
            Logger.IsDebugActive = true;
            try
            {
                // Neither the failed encryption nor the failed logging escapes: the call still
                // returns null.
                Assert.Null(CaltetiaCryptography.EncryptToString("DeactivateSecurity"));
            }
            finally
            {
                secret.SetValue(null, secretBefore);
                Logger.IsDebugActive = debugBefore;
            }
        }

        [Fact]
        public void LogInfoWritesDatedLineIntoDailyFile()
        {
            string marker = "info " + Guid.NewGuid();
            Logger.LogInfo(marker);

            // Next to the program, or in the fallback folder when the host has no entry assembly.
            var entry = System.Reflection.Assembly.GetEntryAssembly();
            string logFile = entry != null
                ? Path.Combine(Common.GetExecutionPath(), entry.GetName().Name + DateTime.Now.ToString("yyyyMMdd") + ".log")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    Constants.GeneralName + DateTime.Now.ToString("yyyyMMdd") + ".log");
            // Array.Find gives null when no line holds the marker, and then StartsWith fails. A
            // line that is found must begin with today's date as yyyy-MM-dd.
            string line = Array.Find(File.ReadAllLines(logFile), l => l.Contains(marker));
            Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), line);
        }

        [Fact]
        public void DeleteTempFilesTakesOnlyThisProgramsOldLogs()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            string program = "P" + Guid.NewGuid().ToString("N");
            var logFileName = typeof(Logger).GetField("logFileName", BindingFlags.NonPublic | BindingFlags.Static);
            object logFileNameBefore = logFileName.GetValue(null);
            // Points logFileName at a made-up program with a random name. That keeps real logs and
            // other files in the temp folder from matching.
            logFileName.SetValue(null, program + DateTime.Now.ToString("yyyyMMdd") + ".log");
            string[] files =
            {
                Path.Combine(dir, program + "20200101.log"), Path.Combine(Path.GetTempPath(), program + "20200102.log"),
                Path.Combine(dir, program + ".exe.config"), Path.Combine(Path.GetTempPath(), program + ".tmp")
            };
            foreach (string file in files)
            {
                File.WriteAllText(file, "");
                // Mono on Linux takes the earlier of change and write time as creation time.
                File.SetCreationTime(file, DateTime.Now.AddDays(-10));
                File.SetLastWriteTime(file, DateTime.Now.AddDays(-10));
            }
            try
            {
                Logger.DeleteTempFiles(dir);
            }
            finally
            {
                logFileName.SetValue(null, logFileNameBefore);
            }

            // Both ten-day-old .log files are gone, the one in dir and the one in the temp folder.
            // The .exe.config and .tmp of the same program remain.
            Assert.Equal(new[] { false, false, true, true }, Array.ConvertAll(files, File.Exists));
            // Only the .tmp in the temp folder is left to remove by hand; deleting dir takes the
            // config with it.
            File.Delete(files[3]);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void SetupLoggerWriteLogAppendsToInstallDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            SetupLogger.InstallDir = dir;
            // The setup log keeps the folder of its first line for the whole process; start as a new process would.
            typeof(SetupLogger).GetField("fullLogPath", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);

            SetupLogger.WriteLog("first");
            SetupLogger.WriteLog("second");

            // Both lines land in SetupLogName inside InstallDir in call order, the second appended
            // after the first.
            string[] lines = File.ReadAllLines(Path.Combine(dir, Constants.SetupLogName));
            Assert.Equal(2, lines.Length);
            Assert.Contains("first", lines[0]);
            Assert.Contains("second", lines[1]);
        }
    }
}
