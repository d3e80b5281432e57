using System;
using System.IO;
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
            Assert.Null(CaltetiaCryptography.Decrypt(new byte[] { 1, 2, 3 }));

            Assert.Equal(CaltetiaCryptography.GetHashedString("abc"), CaltetiaCryptography.GetHashedString("abc"));
            Assert.NotEqual(CaltetiaCryptography.GetHashedString("abc"), CaltetiaCryptography.GetHashedString("abd"));
            Assert.Equal(16, CaltetiaCryptography.GetHashedString("abc").Length); // 32 bytes of SHA-256 as UTF-16
            Assert.Equal(string.Empty, CaltetiaCryptography.GetHashedString(null));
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
            string line = Array.Find(File.ReadAllLines(logFile), l => l.Contains(marker));
            Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), line);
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

            string[] lines = File.ReadAllLines(Path.Combine(dir, Constants.SetupLogName));
            Assert.Equal(2, lines.Length);
            Assert.Contains("first", lines[0]);
            Assert.Contains("second", lines[1]);
        }
    }
}
