extern alias setup;

using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;
using InstallEngine = setup::EdgeLink.InstallEngine;
using SetupOptions = setup::EdgeLink.SetupOptions;

namespace EdgeLink.Tests
{
    /// <summary>
    /// Each test gets its own temp root under a fresh GUID, so parallel or repeated runs never
    /// share files, and Dispose removes it.
    /// </summary>
    public class SetupTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "edgelink-setup-" + Guid.NewGuid().ToString("N"));
        private static readonly string SetupExe = typeof(InstallEngine).Assembly.Location;

        /// <summary>
        /// Cleanup errors are swallowed so that a file still held open cannot fail a test that
        /// already passed.
        /// </summary>
        public void Dispose() { try { Directory.Delete(root, true); } catch { } }

        private static void Touch(string path) { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, "x"); }

        // Runs the installer with its own HOME, so its registry and folders are a throwaway set.
        private int Run(string args)
        {
            // The assembly path is quoted so a temp path with spaces stays one argument.
            var psi = new ProcessStartInfo("mono", "\"" + SetupExe + "\" " + args) { UseShellExecute = false };
            psi.EnvironmentVariables["HOME"] = Path.Combine(root, "home");
            // The wait is asserted, so a hung installer fails the test after 60 s instead of
            // blocking the run.
            using (var p = Process.Start(psi)) { Assert.True(p.WaitForExit(60000)); return p.ExitCode; }
        }

        [Fact]
        public void UninstallOfASandboxRemovesItsFilesAndKeys()
        {
            // Every folder and key below comes from the sandbox options; the final check expects
            // all the keys under Software\EdgeLinkSetupTest.
            SetupOptions o = SetupOptions.Sandbox(root);
            foreach (string f in new[] { "EdgeLink.exe", "EdgeLink.ico", "Uninstall.exe" }) Touch(Path.Combine(o.Dir, f));
            Touch(Path.Combine(o.StartMenuDir, "EdgeLink.lnk"));
            Touch(Path.Combine(o.DesktopDir, "EdgeLink.lnk"));
            using (RegistryKey k = o.Hive.CreateSubKey(o.UninstallKeyPath)) k.SetValue("InstallLocation", o.Dir);
            using (RegistryKey k = o.Hive.CreateSubKey(o.AppKeyPath)) k.SetValue("InstallDir", o.Dir);
            using (RegistryKey k = o.Hive.CreateSubKey(o.RunKeyPath)) k.SetValue(InstallEngine.Product, "x");

            InstallEngine.Uninstall(o, false, delegate { });

            Assert.False(Directory.Exists(o.Dir));
            Assert.False(File.Exists(Path.Combine(o.StartMenuDir, "EdgeLink.lnk")));
            Assert.False(File.Exists(Path.Combine(o.DesktopDir, "EdgeLink.lnk")));
            // OpenSubKey returns null for a missing key, so this proves the whole subtree was
            // deleted.
            Assert.Null(o.Hive.OpenSubKey(@"Software\EdgeLinkSetupTest"));

            // A file of the user's keeps the folder: it is only removed when empty.
            Touch(Path.Combine(o.Dir, "notes.txt"));
            // A second uninstall over an already removed install must neither throw nor delete the
            // user's file.
            InstallEngine.Uninstall(o, false, delegate { });
            Assert.True(File.Exists(Path.Combine(o.Dir, "notes.txt")));
        }

        [Fact]
        public void DetectExistingFindsAPerUserInstall()
        {
            const string key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\EdgeLink";
            // Precondition: there is no machine-wide entry, since the test only controls the
            // per-user one.
            using (RegistryKey lm = Registry.LocalMachine.OpenSubKey(key)) Assert.Null(lm);
            try
            {
                // -1 means no install was found; 0 means a per-user install, with its folder in
                // the out value.
                Assert.Equal(-1, InstallEngine.DetectExisting(out string none));
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(key)) k.SetValue("InstallLocation", root);
                Assert.Equal(0, InstallEngine.DetectExisting(out string dir));
                Assert.Equal(root, dir);
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(key, false); }
        }

        [Fact]
        public void SwitchesReachTheirPaths()
        {
            Directory.CreateDirectory(root);
            // /shot: the four wizard pages.
            Assert.Equal(0, Run("/shot \"" + Path.Combine(root, "page") + "\""));
            // /shot writes the pages as prefix-0.png to prefix-3.png.
            for (int i = 0; i < 4; i++)
                using (var page = new System.Drawing.Bitmap(Path.Combine(root, "page-" + i + ".png")))
                {
                    // The controls are on it, not just the background.
                    var colours = new System.Collections.Generic.HashSet<int>();
                    // Every 4th pixel in both directions is enough to count the colours.
                    for (int y = 0; y < page.Height; y += 4) for (int x = 0; x < page.Width; x += 4) colours.Add(page.GetPixel(x, y).ToArgb());
                    Assert.True(colours.Count > 8, "page " + i + " has " + colours.Count + " colours");
                }

            // /selftest: one line per check. Shortcuts need COM, which Mono lacks, so here it reports failures.
            string report = Path.Combine(root, "report.txt");
            int rc = Run("/selftest \"" + report + "\"");
            string[] lines = File.ReadAllLines(report);
            Assert.Contains(lines, l => l == "PASS  EdgeLink.exe is in the program folder");
            Assert.Contains(lines, l => l == "PASS  the registry entries are gone");
            // The exit code is 0 exactly when the report ends with "all checks passed", whatever
            // Mono lets pass.
            Assert.Equal(lines[lines.Length - 1] == "all checks passed" ? 0 : 1, rc);

            // /uninstall /user /silent from an installed copy: it relaunches from %TEMP% and empties its folder.
            string dir = Path.Combine(root, "installed");
            Directory.CreateDirectory(dir);
            File.Copy(SetupExe, Path.Combine(dir, "Uninstall.exe"));
            Touch(Path.Combine(dir, "EdgeLink.exe"));
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "Uninstall.exe") + "\" /uninstall /user /silent") { UseShellExecute = false };
            psi.EnvironmentVariables["HOME"] = Path.Combine(root, "home");
            // The exit is not checked, because the relaunched copy does the work afterwards; the
            // folder is polled for up to 20 s instead.
            using (var p = Process.Start(psi)) p.WaitForExit(60000);
            HostTests.Until(() => !Directory.Exists(dir), 20000);
        }
    }
}
