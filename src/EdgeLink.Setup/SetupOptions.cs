/*
 * Holds the folders, registry hive and key paths an install or uninstall works on, built by For
 * for a real per-user or all-users layout or by Sandbox for an isolated test tree.
 */
using System;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;
using System.IO;
namespace EdgeLink {
    /// <summary>What the wizard is going to do. Everything customizable in the UI lands here.</summary>
    internal sealed class SetupOptions {
        public bool Machine;
        public string Dir, StartMenuDir, DesktopDir;
        public bool DesktopShortcut = true;
        /// <summary>
        /// Key paths are relative to Hive, so the same path serves under HKLM or HKCU.
        /// </summary>
        public string UninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\EdgeLink";
        public string AppKeyPath = Elevation.RegKey;
        public string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        public RegistryKey Hive;
        public bool StartWithWindows;
        public bool Launch = true;
        public bool SkipSystem; // self-test: don't touch tasks/firewall/processes

        public static SetupOptions For(bool machine) {
            SetupOptions o = new SetupOptions();
            o.Machine = machine;
            // All users get Program Files\EdgeLink, the common Start menu and desktop, and HKLM. A
            // per-user install gets LocalAppData\Programs\EdgeLink, the user's own Start menu and
            // desktop, and HKCU.
            if (machine) {
                o.Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "EdgeLink");
                o.StartMenuDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);
                o.DesktopDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
                o.Hive = Registry.LocalMachine;
            } else {
                o.Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "EdgeLink");
                o.StartMenuDir = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                o.DesktopDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                o.Hive = Registry.CurrentUser;
            }
            return o;
        }

        /// <summary>For test machines: everything goes under <paramref name="root"/>, the registry keys go into HKCU,
        /// and no machine-wide side effects (tasks, firewall, existing processes) happen at all.</summary>
        public static SetupOptions Sandbox(string root) {
            SetupOptions o = new SetupOptions();
            o.Machine = false;
            o.Dir = Path.Combine(root, "app");
            o.StartMenuDir = Path.Combine(root, "startmenu");
            o.DesktopDir = Path.Combine(root, "desktop");
            o.Hive = Registry.CurrentUser;
            // All test keys sit under Software\EdgeLinkSetupTest, which InstallEngine.Uninstall
            // deletes whole when the uninstall key path starts with that prefix.
            o.UninstallKeyPath = @"Software\EdgeLinkSetupTest\Uninstall";
            o.AppKeyPath = @"Software\EdgeLinkSetupTest\App";
            o.RunKeyPath = @"Software\EdgeLinkSetupTest\Run";
            // SkipSystem keeps Install and Uninstall away from processes, scheduled tasks and
            // firewall rules. Machine is false, so Install writes its startup entry under the test
            // Run key path.
            o.SkipSystem = true;
            return o;
        }
    }
}
