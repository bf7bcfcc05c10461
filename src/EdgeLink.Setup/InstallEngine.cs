/*
 * Installs and removes EdgeLink on this machine with no UI, reporting each stage through a
 * progress callback from the caller. Install and Uninstall both take a SetupOptions that fixes the
 * folders, registry hive and key paths, so the same code serves per-user, all-users and sandboxed
 * runs. Install extracts the app from embedded resources and copies the running setup executable
 * in as the uninstaller. It then writes shortcuts and registry entries, and for all-users installs
 * adds scheduled tasks and firewall rules through Elevation. Uninstall removes the same items,
 * ignoring most individual failures, and both start by stopping running EdgeLink processes unless
 * SkipSystem is set.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

namespace EdgeLink {
    /// <summary>Pure install/uninstall operations. No UI in here.</summary>
    internal static class InstallEngine {
        public const string Version = "2.0.0";
        public const string Product = "EdgeLink";

        [DllImport("user32.dll", SetLastError=true)]
        static extern bool SystemParametersInfo(uint uiAction, uint uiParam, IntPtr pvParam, uint fWinIni);

        /// <summary>
        /// The uninstaller is the setup executable itself saved under this name; the
        /// UninstallString written by Install starts it with /uninstall.
        /// </summary>
        public static string ExePath(SetupOptions o) { return Path.Combine(o.Dir, "EdgeLink.exe"); }
        public static string UninstallerPath(SetupOptions o) { return Path.Combine(o.Dir, "Uninstall.exe"); }

        /// <summary>Where a previous install lives, if any: Microsoft\Windows\CurrentVersion\Uninstall\EdgeLink.</summary>
        public static int DetectExisting(out string dir) {
            // Returns 1 when an all-users entry exists under HKLM, 0 for a per-user entry under
            // HKCU, and -1 when neither does. HKLM is checked first, so with both present the
            // result is 1. dir receives InstallLocation, or null if the key has no such string
            // value. Registry errors are swallowed and count as no entry.
            dir = null;
            try {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\EdgeLink")) {
                    if (k != null) { dir = k.GetValue("InstallLocation") as string; return 1; }
                }
            } catch { }
            try {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\EdgeLink")) {
                    if (k != null) { dir = k.GetValue("InstallLocation") as string; return 0; }
                }
            } catch { }
            return -1;
        }

        // ------------------------------ install ------------------------------

        public static void Install(SetupOptions o, Action<string> progress) {
            progress("Closing EdgeLink if it is running…");
            // Running copies are stopped first so EdgeLink.exe is not held open while it is
            // overwritten. Sandbox runs skip this so a real running instance is left alone.
            if (!o.SkipSystem) KillApp();

            progress("Copying files…");
            Directory.CreateDirectory(o.Dir);
            // Extract retries on locked files, so a process still shutting down after KillApp gets
            // a few seconds to let go.
            Extract("app.exe", ExePath(o));
            Extract("app.ico", Path.Combine(o.Dir, "EdgeLink.ico"));
            // RetryCopy returns early when the running executable already is the installed
            // Uninstall.exe, so a reinstall started from there does not copy a file onto itself.
            RetryCopy(Assembly.GetExecutingAssembly().Location, UninstallerPath(o));

            progress("Creating shortcuts…");
            Directory.CreateDirectory(o.StartMenuDir);
            // The ",0" suffix selects the first icon resource inside the executable, the form both
            // shortcuts and DisplayIcon accept.
            string icon = ExePath(o) + ",0";
            MakeShortcut(Path.Combine(o.StartMenuDir, "EdgeLink.lnk"), ExePath(o), "", o.Dir, icon, "Share one mouse and keyboard between your PCs");
            string desktopLink = Path.Combine(o.DesktopDir, "EdgeLink.lnk");
            // When the option is off, a desktop link left by an earlier install is deleted
            // instead.
            if (o.DesktopShortcut) {
                Directory.CreateDirectory(o.DesktopDir);
                MakeShortcut(desktopLink, ExePath(o), "", o.Dir, icon, "Share one mouse and keyboard between your PCs");
            } else TryDelete(desktopLink);

            progress("Registering with Windows…");
            // The mode switch is stored in the uninstall commands so the uninstaller rebuilds
            // SetupOptions for the same hive and folders. A per-user install registers the quoted
            // Uninstall.exe path followed by " /uninstall /user".
            string mode = o.Machine ? "/machine" : "/user";
            // This is the entry Windows' installed-programs list reads; NoModify and NoRepair
            // leave only removal offered there. DetectExisting later reads InstallLocation back
            // from this key.
            using (RegistryKey k = o.Hive.CreateSubKey(o.UninstallKeyPath)) {
                k.SetValue("DisplayName", Product);
                k.SetValue("DisplayVersion", Version);
                k.SetValue("Publisher", Product);
                k.SetValue("DisplayIcon", ExePath(o) + ",0");
                k.SetValue("InstallLocation", o.Dir);
                k.SetValue("UninstallString", "\"" + UninstallerPath(o) + "\" /uninstall " + mode);
                k.SetValue("QuietUninstallString", "\"" + UninstallerPath(o) + "\" /uninstall " + mode + " /silent");
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                k.SetValue("EstimatedSize", 700, RegistryValueKind.DWord);
            }
            // AdminMode 1 marks an all-users install, 0 a per-user one.
            using (RegistryKey k = o.Hive.CreateSubKey(o.AppKeyPath)) {
                k.SetValue("InstallDir", o.Dir);
                k.SetValue("AdminMode", o.Machine ? 1 : 0, RegistryValueKind.DWord);
            }
            if (o.Machine && !o.SkipSystem) {
                progress("Setting up administrator mode…");
                // Both tasks are deleted before being created so a reinstall replaces the old
                // definitions. A failed CreateTask aborts with an exception whose message the
                // caller shows, and the files and registry entries written above stay in place.
                Elevation.DeleteTask(Elevation.TaskOpen);
                Elevation.DeleteTask(Elevation.TaskAuto);
                if (!Elevation.CreateTask(Elevation.TaskOpen, Elevation.TaskXml(ExePath(o), "", false, true)))
                    throw new InvalidOperationException("Could not create the EdgeLink startup task (administrator mode).");
                if (!Elevation.CreateTask(Elevation.TaskAuto, Elevation.TaskXml(ExePath(o), "--tray", true, o.StartWithWindows)))
                    throw new InvalidOperationException("Could not create the EdgeLink logon task (administrator mode).");

                progress("Allowing EdgeLink through the firewall (private networks)…");
                string ignore;
                // Rules with these names are deleted first so repeated installs do not stack
                // duplicates. Output is discarded and no result is checked, so firewall problems
                // never stop the install. Both rules admit inbound traffic only on the private
                // profile and only for the installed executable.
                Elevation.Run("netsh.exe", "advfirewall firewall delete rule name=\"EdgeLink\"", out ignore);
                Elevation.Run("netsh.exe", "advfirewall firewall delete rule name=\"EdgeLink discovery\"", out ignore);
                Elevation.Run("netsh.exe", "advfirewall firewall add rule name=\"EdgeLink\" dir=in action=allow program=\"" + ExePath(o)
                    + "\" enable=yes profile=private protocol=TCP localport=24800-24801,24810", out ignore);
                Elevation.Run("netsh.exe", "advfirewall firewall add rule name=\"EdgeLink discovery\" dir=in action=allow program=\"" + ExePath(o)
                    + "\" enable=yes profile=private protocol=UDP localport=24899", out ignore);
            }

            // per-user installs start with Windows through the Run key
            if (!o.Machine) {
                // The Run value is written or removed to match the current choice, so unchecking
                // the option on a reinstall turns startup off. DeleteValue with false does not
                // throw when the value is absent.
                using (RegistryKey k = o.Hive.CreateSubKey(o.RunKeyPath)) {
                    if (o.StartWithWindows) k.SetValue(Product, "\"" + ExePath(o) + "\" --tray");
                    else k.DeleteValue(Product, false);
                }
            }

            progress("Done");
        }

        // ------------------------------ uninstall ------------------------------

        public static void Uninstall(SetupOptions o, bool removeSettings, Action<string> progress) {
            progress("Closing EdgeLink…");
            // Stopping the app first releases its files so the deletes below can succeed.
            if (!o.SkipSystem) KillApp();

            if (o.Machine && !o.SkipSystem) {
                progress("Removing startup tasks and firewall rules…");
                // Removes the same task and firewall rule names Install creates; none of these
                // results is checked.
                Elevation.DeleteTask(Elevation.TaskOpen);
                Elevation.DeleteTask(Elevation.TaskAuto);
                Elevation.DeleteTask(Product); // also a task named after the product, outside the folder
                string ignore;
                Elevation.Run("netsh.exe", "advfirewall firewall delete rule name=\"EdgeLink\"", out ignore);
                Elevation.Run("netsh.exe", "advfirewall firewall delete rule name=\"EdgeLink discovery\"", out ignore);
            }

            progress("Removing shortcuts…");
            TryDelete(Path.Combine(o.StartMenuDir, "EdgeLink.lnk"));
            TryDelete(Path.Combine(o.DesktopDir, "EdgeLink.lnk"));

            progress("Removing registry entries…");
            // Each removal sits in its own try so one failure does not stop the rest; the false
            // argument makes a missing key silent.
            try { o.Hive.DeleteSubKeyTree(o.UninstallKeyPath, false); } catch { }
            try { o.Hive.DeleteSubKeyTree(o.AppKeyPath, false); } catch { }
            try {
                using (RegistryKey k = o.Hive.OpenSubKey(o.RunKeyPath, true))
                    if (k != null) k.DeleteValue(Product, false);
            } catch { }
            // sandbox tests use their own throwaway key
            try { if (o.UninstallKeyPath.StartsWith(@"Software\EdgeLinkSetupTest")) o.Hive.DeleteSubKeyTree(@"Software\EdgeLinkSetupTest", false); } catch { }

            progress("Deleting program files…");
            // The running executable is skipped because Windows will not delete an image that is
            // in use. When running from the %TEMP% copy RunUninstall starts, me points there, so
            // the installed Uninstall.exe is deleted.
            string me = Assembly.GetExecutingAssembly().Location;
            foreach (string f in new[] { "EdgeLink.exe", "EdgeLink.ico", "Uninstall.exe" }) {
                string p = Path.Combine(o.Dir, f);
                if (!string.Equals(p, me, StringComparison.OrdinalIgnoreCase)) TryDelete(p);
            }
            try { Directory.Delete(o.Dir, false); } catch { } // only if empty

            if (removeSettings) {
                progress("Removing your settings…");
                try {
                    // Settings live in the roaming ApplicationData\EdgeLink folder, separate from
                    // the install folder, and are removed recursively only when asked for.
                    string appdata = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Product);
                    if (Directory.Exists(appdata)) Directory.Delete(appdata, true);
                } catch { }
            }
            progress("Done");
        }

        // ------------------------------ helpers ------------------------------

        public static void KillApp() {
            try {
                // Matches processes by module name without extension. Each kill waits up to 4
                // seconds for exit, and an error on one process, such as one that already exited,
                // does not stop the others.
                foreach (Process p in Process.GetProcessesByName(Product)) {
                    try { p.Kill(); p.WaitForExit(4000); } catch { }
                }
                // restore the real cursors in case the app died while hiding them
                SystemParametersInfo(0x57 /*SPI_SETCURSORS*/, 0, IntPtr.Zero, 0);
            } catch { }
        }

        static void Extract(string resource, string path) {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)) {
                if (s == null) throw new InvalidOperationException("Installer is missing " + resource);
                // The buffer is sized from the stream's Length and filled in a loop because Read
                // may return fewer bytes than requested.
                byte[] data = new byte[s.Length];
                int off = 0, n;
                while (off < data.Length && (n = s.Read(data, off, data.Length - off)) > 0) off += n;
                // Up to 11 write attempts 300 ms apart: attempts 0 to 9 sleep and retry, and a
                // failure at i = 10 rethrows, so a locked target gets about 3 seconds.
                for (int i = 0; ; i++) {
                    try { File.WriteAllBytes(path, data); return; }
                    catch (IOException) { if (i >= 10) throw; Thread.Sleep(300); }
                    catch (UnauthorizedAccessException) { if (i >= 10) throw; Thread.Sleep(300); }
                }
            }
        }

        static void RetryCopy(string from, string to) {
            // Both paths are normalised with GetFullPath and compared case-insensitively, as
            // Windows file names are.
            if (string.Equals(Path.GetFullPath(from), Path.GetFullPath(to), StringComparison.OrdinalIgnoreCase)) return;
            // Same retry pattern as Extract, but only IOException is retried.
            for (int i = 0; ; i++) {
                try { File.Copy(from, to, true); return; }
                catch (IOException) { if (i >= 10) throw; Thread.Sleep(300); }
            }
        }

        public static void TryDelete(string path) {
            // Best-effort delete: every error is swallowed.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        /// <summary>Creates a .lnk through the WScript.Shell COM object.</summary>
        public static void MakeShortcut(string lnkPath, string target, string args, string workDir, string icon, string description) {
            // The shell object is driven by late binding through InvokeMember, so no interop
            // assembly is needed. CreateShortcut only builds an in-memory object, and Save writes
            // the .lnk file.
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
            Type st = sc.GetType();
            st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { target });
            st.InvokeMember("Arguments", BindingFlags.SetProperty, null, sc, new object[] { args });
            st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { workDir });
            st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { icon });
            st.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { description });
            st.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
            // Both COM wrappers are released at once rather than left for the garbage collector.
            Marshal.FinalReleaseComObject(sc);
            Marshal.FinalReleaseComObject(shell);
        }

        public static string ReadShortcutTarget(string lnkPath) {
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            // On an existing path CreateShortcut loads that link, and since Save is never called
            // the file stays unchanged.
            object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
            string target = (string)sc.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, sc, null);
            Marshal.FinalReleaseComObject(sc);
            Marshal.FinalReleaseComObject(shell);
            return target;
        }
    }
}
