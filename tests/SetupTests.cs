/*
 * Tests the check report and a full install and uninstall run. Both use the registry entries of
 * Machine. The install test runs the built program as separate mono processes and polls for the
 * effects of the watch task and of the self-removal.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace NiimbotBt.Tests
{
    public class SetupTests
    {
        /// <summary>
        /// Check writes its report to the console. Console.Out is put back in finally so that a
        /// throwing Check does not swallow later output.
        /// </summary>
        static string Check(out bool ok)
        {
            TextWriter old = Console.Out;
            var o = new StringWriter();
            Console.SetOut(o);
            try { ok = Setup.Check(); } finally { Console.SetOut(old); }
            return o.ToString();
        }

        [Fact]
        public void CheckReportsTheSoftwareAndThePairedPrintersPort()
        {
            bool ok;
            using (new Machine())
            {
                string report = Check(out ok);
                Assert.True(ok, report);
                // One [OK] line each is expected for the installed software and for the printer's
                // port.
                Assert.Equal(2, report.Split('\n').Count(l => l.Contains("[OK]")));
                Assert.Contains(report.Split('\n'), l => l.Contains("[OK]") && l.Contains("B1-H631234567") && l.Contains("COM5"));
            }
            using (new Machine(port: false))
            {
                string report = Check(out ok);
                Assert.False(ok);
                // With the port entry missing, the paired printer itself is flagged.
                Assert.Contains(report.Split('\n'), l => l.Contains("[!]") && l.Contains("B1-H631234567"));
            }
            using (new Machine(paired: false, port: false, software: false))
            {
                string report = Check(out ok);
                Assert.False(ok);
                Assert.Equal(3, report.Split('\n').Count(l => l.Contains("[!]")));
            }
        }

        static int Run(string dir, string exe, string verb)
        {
            // Standard output is read to the end before waiting, so a child that writes a lot
            // cannot block on a full pipe.
            var p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + verb) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true });
            p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return p.ExitCode;
        }

        static bool Within(int seconds, Func<bool> done)
        {
            // Polls every 100 ms, at most seconds × 10 times, and then checks once more, so a
            // condition met on the last try still counts.
            for (int i = 0; i < seconds * 10 && !done(); i++) Thread.Sleep(100);
            return done();
        }

        [Fact]
        public void InstallStartsTheWatchTaskAndTheInstalledCopyUninstallsItself()
        {
            string dir = Path.Combine(Path.GetTempPath(), "niimbot-bt-setup"), cwd = Environment.CurrentDirectory;
            Directory.CreateDirectory(dir);
            // GetFullPath on Setup.InstalledExe below resolves against this current directory.
            Environment.CurrentDirectory = dir;
            Process app = Machine.StartApp();
            try
            {
                using (new Machine())
                {
                    Assert.Equal(0, Run(dir, typeof(Setup).Assembly.Location, "install"));
                    Assert.True(Setup.IsInstalled());
                    // The task's watch loop lends the port to the running software.
                    Assert.True(Within(10, () => Machine.FriendlyName() != Machine.PortName));
                    Assert.Equal(0, Run(dir, Path.GetFullPath(Setup.InstalledExe), "uninstall"));
                    Assert.Equal(Machine.PortName, Machine.FriendlyName());
                    // The install folder disappears only some time after the uninstall process has
                    // exited, so it is polled.
                    Assert.True(Within(10, () => !Directory.Exists(Setup.InstallDir)));
                    Assert.False(Setup.IsInstalled());
                    // The watch loop has ended, so the port stays restored.
                    Thread.Sleep(4000);
                    Assert.Equal(Machine.PortName, Machine.FriendlyName());
                }
            }
            finally { app.Kill(); Environment.CurrentDirectory = cwd; }
        }
    }
}
