using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
namespace EdgeLink {
    /// <summary>/selftest OUT: installs into a throwaway sandbox, checks what landed, uninstalls and checks it is gone.</summary>
    internal static class SetupTest {
        public static int Run(string outputPath) {
            List<string> lines = new List<string>();
            int failed = 0;
            Action<string, bool> check = delegate(string what, bool ok) { lines.Add((ok ? "PASS  " : "FAIL  ") + what); if (!ok) failed++; };
            // A fresh GUID-named folder per run, so files left by an earlier run can't make a
            // check pass.
            string root = Path.Combine(Path.GetTempPath(), "EdgeLinkSetupTest-" + Guid.NewGuid().ToString("N"));
            SetupOptions o = SetupOptions.Sandbox(root);
            // Turned on so that the run-key check further down has an entry to find.
            o.StartWithWindows = true;
            string exe = InstallEngine.ExePath(o);

            // A throwing install is recorded as a failure rather than rethrown, so the remaining
            // checks still report what did land.
            try { InstallEngine.Install(o, delegate { }); check("install ran to the end", true); }
            catch (Exception ex) { check("install ran to the end: " + ex.Message, false); }
            check("EdgeLink.exe is in the program folder", File.Exists(exe));
            check("the icon is in the program folder", File.Exists(Path.Combine(o.Dir, "EdgeLink.ico")));
            check("Uninstall.exe is in the program folder", File.Exists(InstallEngine.UninstallerPath(o)));
            check("the Start menu shortcut opens EdgeLink.exe", Target(Path.Combine(o.StartMenuDir, "EdgeLink.lnk"), exe));
            check("the desktop shortcut opens EdgeLink.exe", Target(Path.Combine(o.DesktopDir, "EdgeLink.lnk"), exe));
            using (RegistryKey k = o.Hive.OpenSubKey(o.UninstallKeyPath))
                check("the uninstall entry names the folder and the per-user uninstaller",
                    k != null && o.Dir.Equals(k.GetValue("InstallLocation")) && ("\"" + InstallEngine.UninstallerPath(o) + "\" /uninstall /user").Equals(k.GetValue("UninstallString")));
            using (RegistryKey k = o.Hive.OpenSubKey(o.AppKeyPath))
                check("the app key holds the folder, admin mode off", k != null && o.Dir.Equals(k.GetValue("InstallDir")) && Convert.ToInt32(k.GetValue("AdminMode", -1)) == 0);
            using (RegistryKey k = o.Hive.OpenSubKey(o.RunKeyPath))
                check("start with Windows starts it in the tray", k != null && ("\"" + exe + "\" --tray").Equals(k.GetValue(InstallEngine.Product)));

            try { InstallEngine.Uninstall(o, false, delegate { }); check("uninstall ran to the end", true); }
            catch (Exception ex) { check("uninstall ran to the end: " + ex.Message, false); }
            check("the program folder is gone", !Directory.Exists(o.Dir));
            check("the shortcuts are gone", !File.Exists(Path.Combine(o.StartMenuDir, "EdgeLink.lnk")) && !File.Exists(Path.Combine(o.DesktopDir, "EdgeLink.lnk")));
            // The whole key must be gone; any value left under it fails this check.
            using (RegistryKey k = o.Hive.OpenSubKey(@"Software\EdgeLinkSetupTest"))
                check("the registry entries are gone", k == null);
            // Best effort: a leftover or locked sandbox folder must not change the result.
            try { Directory.Delete(root, true); } catch { }

            lines.Add(failed == 0 ? "all checks passed" : failed + " check(s) failed");
            File.WriteAllLines(outputPath, lines.ToArray());
            // Exit code 0 only when every check passed.
            return failed == 0 ? 0 : 1;
        }

        static bool Target(string lnk, string exe) {
            // Paths compare case-insensitively, as Windows paths do; an unreadable shortcut counts
            // as a failure instead of ending the run.
            try { return File.Exists(lnk) && string.Equals(InstallEngine.ReadShortcutTarget(lnk), exe, StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }
    }
}
