using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace EdgeLink
{
    internal static class Program
    {
        static string Arg(string[] args, string name)
        {
            for (int i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
            return null;
        }

        static bool Has(string[] args, string name)
        {
            foreach (string a in args) if (string.Equals(a, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // EdgeLink.exe            the window
        // EdgeLink.exe --tray     hidden in the tray (the Run key and the Autostart task pass it)
        // EdgeLink.exe --elevated Restart as admin's relaunch
        // EdgeLink.exe --shot P   saves P-gate.png, P-home.png … P-viewer.png and exits
        [STAThread]
        static void Main(string[] args)
        {
            string shot = Arg(args, "--shot");
            // With admin mode installed, the app runs elevated through its task, with no UAC
            // prompt. If the task can't be started, this process carries on unelevated.
            if (shot == null && !Has(args, "--elevated") && Elevation.AdminModeInstalled && !Elevation.IsAdmin && Elevation.LaunchViaTask()) return;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (shot != null) { Shot(shot); return; }
            Application.Run(new MainForm(Has(args, "--tray")));
        }

        // The launcher hooks kept for debugging: every page with demo data, and the viewer.
        static void Shot(string prefix)
        {
            using (MainForm f = new MainForm(false))
            {
                f.Show();
                f.ShotMessage("Sign in to start your free trial.", false);
                Save(f, prefix + "-gate.png");
                f.DemoMode();
                string[] names = { "home", "screens", "activity", "account", "settings" };
                for (int i = 0; i < names.Length; i++)
                {
                    f.ShotPage(i);
                    Save(f, prefix + "-" + names[i] + ".png");
                }
                f.ShotPage(5);
            }
            Config cfg = new Config();
            ServerHost server = new ServerHost(cfg, delegate { }, new ClipboardSync(cfg, delegate { }));
            Peer peer = new Peer { Id = "laptop-1", Name = "HORIZONLUX", W = 1280, H = 720, RttMs = 3 };
            using (ViewerForm v = new ViewerForm(server, peer))
            using (Bitmap desk = new Bitmap(1280, 720))
            {
                using (Graphics g = Graphics.FromImage(desk))
                using (var b = new LinearGradientBrush(new Rectangle(0, 0, 1280, 720), Theme.Accent, Theme.Bg, 45f))
                {
                    g.FillRectangle(b, 0, 0, 1280, 720);
                    g.FillRectangle(Brushes.WhiteSmoke, 220, 120, 640, 400);
                    g.FillRectangle(Brushes.SteelBlue, 220, 120, 640, 32);
                }
                v.Show();
                v.Demo(desk);
                Save(v, prefix + "-viewer.png");
            }
        }

        // What is on the screen over the window's client area.
        static void Save(Form f, string path)
        {
            f.Activate();
            f.Refresh();
            for (int i = 0; i < 10; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(30); }
            using (Bitmap b = new Bitmap(f.ClientSize.Width, f.ClientSize.Height))
            {
                using (Graphics g = Graphics.FromImage(b)) g.CopyFromScreen(f.PointToScreen(Point.Empty), Point.Empty, b.Size);
                b.Save(path, ImageFormat.Png);
            }
        }
    }
}
