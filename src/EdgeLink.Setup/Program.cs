/*
 * Entry point of the setup executable, which also serves as the installed uninstaller. Main picks
 * a mode from the command-line switches in a fixed order (self-test, elevated machine install,
 * screenshots, uninstall, silent install) and otherwise opens the wizard. Non-interactive modes
 * report failure through the exit code and write the exception message to a temp file that
 * ReadError hands back to the wizard. Uninstall runs in two stages: the installed copy relaunches
 * itself from %TEMP% and exits, and that copy removes the install and schedules its own deletion.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
namespace EdgeLink {
    internal static class SetupProgram {
        static string Arg(string[] args, string name) {
            // Stops one short of the end so args[i + 1] exists; a name that is absent or is the
            // last token yields null. For {"/desktop", "0"}, asking for "/desktop" gives "0".
            for (int i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
            return null;
        }
        static bool Has(string[] args, string name) {
            foreach (string a in args) if (string.Equals(a, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        /// <summary>
        /// The elevated /install-machine child writes this file, and the wizard reads it through
        /// ReadError once the child has exited.
        /// </summary>
        static string ErrFile { get { return Path.Combine(Path.GetTempPath(), "edgelink-setup-error.txt"); } }

        [STAThread]
        static int Main(string[] args) {
            // The self-test target is always the last argument.
            if (Has(args, "/selftest") && args.Length >= 2) return SetupTest.Run(args[args.Length - 1]);

            // elevated child of an interactive install (relaunched via the UAC prompt)
            if (Has(args, "/install-machine")) {
                try {
                    SetupOptions o = SetupOptions.For(true);
                    // The desktop shortcut stays on unless "/desktop 0" is passed, while startup
                    // is on only with "/startup 1", matching what SetupForm.Install sends.
                    o.DesktopShortcut = Arg(args, "/desktop") != "0";
                    o.StartWithWindows = Arg(args, "/startup") == "1";
                    // Any failure becomes exit code 1, with its message saved in ErrFile.
                    InstallEngine.Install(o, delegate { });
                    return 0;
                } catch (Exception ex) { try { File.WriteAllText(ErrFile, ex.Message); } catch { } return 1; }
            }

            // take a screenshot of each page and exit
            if (Has(args, "/shot") && args.Length >= 2) {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                using (SetupForm f = new SetupForm(null)) {
                    f.Show();
                    Application.DoEvents();
                    // Four pages, each saved as "<last argument>-<page>.png".
                    for (int page = 0; page < 4; page++) {
                        f.Shot(page);
                        Application.DoEvents();
                        using (Bitmap full = new Bitmap(f.Width, f.Height))
                        {
                            // What is on the screen over the window: DrawToBitmap leaves out owner-drawn children on Mono.
                            using (Graphics g = Graphics.FromImage(full)) g.CopyFromScreen(f.Location, Point.Empty, full.Size);
                            Rectangle r = f.RectangleToScreen(f.ClientRectangle);
                            // The client area's offset inside the window is its screen position
                            // minus the window's, clamped at 0; a window at (100,100) with its
                            // client area at (108,131) is cut from (8,31).
                            using (Bitmap client = full.Clone(new Rectangle(Math.Max(0, r.X - f.Left), Math.Max(0, r.Y - f.Top), f.ClientSize.Width, f.ClientSize.Height), full.PixelFormat))
                                client.Save(args[args.Length - 1] + "-" + page + ".png", ImageFormat.Png);
                        }
                    }
                }
                return 0;
            }

            if (Has(args, "/uninstall")) return RunUninstall(args);

            // silent install
            if (Has(args, "/silent")) {
                try {
                    bool machine = Has(args, "/admin");
                    // Machine options are built only when already elevated; an /admin request
                    // without elevation then exits with code 2 before anything is installed.
                    SetupOptions o = SetupOptions.For(machine && Elevation.IsAdmin);
                    o.DesktopShortcut = !Has(args, "/nodesktop");
                    o.StartWithWindows = Has(args, "/startup");
                    if (machine && !Elevation.IsAdmin) { Console.Error.WriteLine("Run from an elevated prompt for /admin."); return 2; }
                    InstallEngine.Install(o, delegate { });
                    return 0;
                } catch (Exception ex) { try { File.WriteAllText(ErrFile, ex.Message); } catch { } return 1; }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SetupForm(null));
            return 0;
        }

        // -------------------------------------------------- uninstall --------------------------------------------------

        static int RunUninstall(string[] args) {
            bool machine = Has(args, "/machine");

            // the uninstaller first copies itself to %TEMP%, starts that copy
            // (which can delete the original folder, including itself) and exits
            if (!Has(args, "/from-temp")) {
                string self = Assembly.GetExecutingAssembly().Location;
                string temp = Path.GetTempPath();
                // A fresh GUID in the name keeps this copy from colliding with one left by an
                // earlier run.
                string copy = Path.Combine(temp, "EdgeLink-Uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
                File.Copy(self, copy, true);
                string dir = Path.GetDirectoryName(self);
                // The original folder travels as /dir because the child, running from %TEMP%,
                // cannot derive it from its own location.
                string extra = "/uninstall /from-temp " + (machine ? "/machine" : "/user") + " /dir \"" + dir + "\"" + (Has(args, "/silent") ? " /silent" : "");
                ProcessStartInfo psi = new ProcessStartInfo(copy, extra);
                psi.UseShellExecute = true;
                // runas requests elevation for a machine uninstall. If Start throws, for example
                // when the prompt is refused, the error is swallowed and nothing is removed.
                if (machine && !Elevation.IsAdmin) psi.Verb = "runas";
                try { Process.Start(psi); } catch { }
                return 0; // the child does the work
            }

            SetupOptions o = SetupOptions.For(machine);
            string dirArg = Arg(args, "/dir");
            // A /dir value replaces the default folder that For computed.
            if (!string.IsNullOrEmpty(dirArg)) o.Dir = dirArg;

            if (Has(args, "/silent")) {
                // A silent uninstall ignores errors and then removes this temp copy.
                try { InstallEngine.Uninstall(o, false, delegate { }); } catch { }
                SelfDelete(Assembly.GetExecutingAssembly().Location);
                return 0;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SetupForm(o));
            SelfDelete(Assembly.GetExecutingAssembly().Location);
            return 0;
        }

        public static void SelfDelete(string self) {
            try {
                // ping -n 3 delays about two seconds so this process can exit before del removes
                // its file; cmd runs without a window.
                Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                    "/c ping 127.0.0.1 -n 3 >nul & del /f /q \"" + self + "\"") { CreateNoWindow = true, UseShellExecute = false });
            } catch { }
        }
        public static string ReadError() { try { return File.Exists(ErrFile) ? File.ReadAllText(ErrFile) : ""; } catch { return ""; } }
    }
}
