/*
 * Starts the built service as its own mono-service process and feeds its configured folder a .log
 * and a .txt file. It then checks in the database that only the .log lines arrive, stops the
 * process with SIGTERM, and cleans up files and rows.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace ORFLogToDBService.Tests
{
    public class ORFLogToDbServiceTests
    {
        /// <summary>
        /// Convert.ToInt32 accepts whichever integer type the database returns for COUNT(*).
        /// </summary>
        private static int CountEntries(string logFileName)
        {
            return Convert.ToInt32(
                TestLog.Query("SELECT COUNT(*) FROM LogEntry WHERE FileName = ?", logFileName).Rows[0][0]);
        }

        /// <summary>
        /// Runs the built service under mono-service, as ./run.sh start does, on the folder that its config names.
        /// </summary>
        [Fact]
        public void ServiceCopiesTheLogFilesOfItsFolderUntilStopped()
        {
            var name = Guid.NewGuid().ToString("N");
            var logFile = Path.Combine(TestLog.Setting("ORFLogFolder"), name + ".log");
            var otherFile = Path.Combine(TestLog.Setting("ORFLogFolder"), name + ".txt");
            var lockFile = Path.Combine(Path.GetTempPath(), name + ".lock");
            // A lock file with a per-run name keeps this instance apart from earlier runs; it is
            // deleted in the finally block.
            var startInfo = new ProcessStartInfo("mono-service", String.Format("--no-daemon -l:{0} {1}", lockFile, 
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ORFLogToDbService.exe")));
            startInfo.UseShellExecute = false;
            using (var service = Process.Start(startInfo))
            {
                try
                {
                    // The service sees only what is written once it has started, so lines are added until one
                    // arrives; a pass later, the other file's lines have still not.
                    var waited = Stopwatch.StartNew();
                    // Each two-second round adds a line to both files, for about 30 seconds at
                    // most.
                    while (CountEntries(name + ".log") == 0 && waited.Elapsed.TotalSeconds < 30)
                    {
                        File.AppendAllText(otherFile, TestLog.Line("other", ""));
                        File.AppendAllText(logFile, TestLog.Line("watched", "a@example.com"));
                        Thread.Sleep(2000);
                    }
                    Thread.Sleep(2000);
                    Assert.NotEqual(0, CountEntries(name + ".log"));
                    // The .txt file had one more pass in which it could be copied, yet it must
                    // have no entries.
                    Assert.Equal(0, CountEntries(name + ".txt"));

                    // After kill -TERM the service must exit within ten seconds.
                    Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                    Assert.True(service.WaitForExit(10000));
                }
                finally
                {
                    // A still-running service is killed so it cannot outlive a failed test.
                    if (!service.HasExited)
                    {
                        service.Kill();
                    }
                    TestLog.Delete(name + ".log");
                    File.Delete(logFile);
                    File.Delete(otherFile);
                    File.Delete(lockFile);
                }
            }
        }
    }
}
