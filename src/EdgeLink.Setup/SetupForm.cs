/*
 * A four-page WinForms wizard that drives InstallEngine, plus the owner-drawn progress bar and
 * status badge it shows. Layout is written in 96-dpi coordinates and scaled by Dpi, and Surface
 * subclasses likewise paint in 96-dpi units under a scale transform. The form runs an install when
 * given no SetupOptions and an uninstall of the given options otherwise. Page 0 gathers choices,
 * page 1 shows progress while a background thread works, and that thread switches to page 2 on
 * success or page 3 with the error text. Progress and failure updates reach the UI thread through
 * BeginInvoke.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
namespace EdgeLink {
    /// <summary>Base of the owner-drawn controls: paints in 96-dpi units over the parent's background.</summary>
    internal abstract class Surface : Control {
        protected abstract void Paint96(Graphics g);

        protected Surface() {
            // All painting happens in OnPaint with double buffering, and the controls cannot be
            // selected, so they never take keyboard focus.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
        }

        /// <summary>
        /// Size in 96-dpi units: at K = 1.5 a control 591 pixels wide reports 394.
        /// </summary>
        protected int LW { get { return (int)Math.Round(Width / Dpi.K); } }
        protected int LH { get { return (int)Math.Round(Height / Dpi.K); } }
        protected Color ParentBack { get { return Parent == null ? Theme.Bg : Parent.BackColor; } }
        /// <summary>
        /// Maps mouse coordinates back to 96-dpi units, truncating toward zero.
        /// </summary>
        protected Point P(MouseEventArgs e) { return new Point((int)(e.X / Dpi.K), (int)(e.Y / Dpi.K)); }

        /// <summary>
        /// Background painting is suppressed; OnPaint clears with the parent's colour instead, so
        /// corners outside rounded shapes match the page.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) { }
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.Clear(ParentBack);
            // The transform is applied once here, so every Paint96 works in 96-dpi coordinates.
            g.ScaleTransform(Dpi.K, Dpi.K);
            Gfx.Quality(g);
            Paint96(g);
        }
    }

    /// <summary>Indeterminate bar: a light band sweeping along a dark track.</summary>
    internal sealed class Marquee : Surface {
        /// <summary>
        /// Measured as a fraction of the track width.
        /// </summary>
        float pos;            // position of the lit band's centre
        public bool Done;     // true: bar fills completely
        readonly Timer t = new Timer();

        public Marquee() {
            Size = new Size(394, 10);
            // The timer runs for the control's whole lifetime, even when Done, and is disposed
            // with the control.
            t.Interval = 16;
            t.Tick += delegate {
                // pos wraps from above 1.5 back to -0.5 in steps of 0.012, about 167 ticks or
                // roughly 2.7 s per sweep at 16 ms. Starting below 0 lets the band slide in from
                // beyond the left edge.
                pos += 0.012f;
                if (pos > 1.5f) pos = -0.5f;
                Invalidate();
            };
            t.Start();
        }
        protected override void Dispose(bool disposing) {
            if (disposing) t.Dispose();
            base.Dispose(disposing);
        }

        protected override void Paint96(Graphics g) {
            int w = LW, h = LH;
            RectangleF r = new RectangleF(0, 0, w, h);
            using (SolidBrush b = new SolidBrush(Theme.Card2)) Gfx.FillRound(g, b, r, h / 2f);
            // At w = 394 the band is about 138 wide, and at pos 0 x is about -69, so the drawn bar
            // is clipped to 0–69. Early in a sweep x + bw is still below 0, the width comes out
            // zero or negative and nothing is drawn.
            float band = w * 0.35f;
            float x = Done ? 0 : pos * w - band / 2f;
            float bw = Done ? w : band;
            RectangleF bar = new RectangleF(Math.Max(0, x), 0, Math.Min(w, x + bw) - Math.Max(0, x), h);
            if (bar.Width <= 1) return;
            // The gradient rectangle reaches one unit past each end of the bar, so the whole fill
            // lies inside the gradient's range.
            using (LinearGradientBrush b = new LinearGradientBrush(new RectangleF(bar.X - 1, 0, bar.Width + 2, h), Theme.Accent, Theme.Accent2, 0f))
                Gfx.FillRound(g, b, bar, h / 2f);
        }
    }

    /// <summary>Round check/cross badge for the finish pages (Good = showing a check).</summary>
    internal sealed class Badge : Surface {
        public bool Good = true;
        public Badge() { Size = new Size(64, 64); }
        protected override void Paint96(Graphics g) {
            // The disc is inset 8 units from each edge (2 + 6) and sits on a faint full-size halo
            // drawn at alpha 40.
            RectangleF r = new RectangleF(2, 2, LW - 4, LH - 4);
            using (SolidBrush b = new SolidBrush(Color.FromArgb(40, Good ? Theme.Accent2 : Theme.Red))) g.FillEllipse(b, 0, 0, LW, LH);
            if (Good) { using (LinearGradientBrush b = new LinearGradientBrush(r, Theme.Accent, Theme.Accent2, 45f)) g.FillEllipse(b, r.X + 6, r.Y + 6, r.Width - 12, r.Height - 12); }
            else { using (SolidBrush b = new SolidBrush(Theme.Red)) g.FillEllipse(b, r.X + 6, r.Y + 6, r.Width - 12, r.Height - 12); }
            Gfx.Text(g, Good ? Theme.GCheck : "\uE711", Theme.Icons(20), Color.White, r, StringAlignment.Center, StringAlignment.Center);
        }
    }

    /// <summary>The wizard: install (options, progress, finish, error), or, given SetupOptions, uninstall.</summary>
    internal sealed class SetupForm : Form {
        readonly SetupOptions uninstall;
        /// <summary>
        /// Page 0 holds the options or the uninstall confirmation, 1 progress, 2 done and 3 error;
        /// ShowPage makes exactly one visible.
        /// </summary>
        readonly Panel[] pages = new Panel[4];
        Choice chUser, chAll;
        Toggle tDesktop, tStartup, tLaunch, tRemove;
        Txt title, step, errText, doneTitle, doneText;
        Marquee bar;
        /// <summary>
        /// Set by the worker thread only after a successful install; Finish uses it to decide
        /// whether the app can be launched.
        /// </summary>
        SetupOptions installed;

        public SetupForm(SetupOptions uninstall) {
            this.uninstall = uninstall;
            Text = uninstall == null ? "EdgeLink Setup" : "Uninstall EdgeLink";
            // Layout is scaled explicitly through Dpi, so WinForms' own autoscaling is off to keep
            // it from scaling a second time.
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Bg;
            try { Icon = LogoPainter.ToIcon(32); } catch { }

            for (int i = 0; i < 4; i++) {
                pages[i] = new Panel();
                pages[i].BackColor = Theme.Bg;
                pages[i].SetBounds(0, 0, 560, 440);
                Controls.Add(pages[i]);
            }
            // Only page 0 differs between modes; the other pages pick their wording from
            // uninstall.
            if (uninstall == null) BuildOptions(pages[0]); else BuildConfirm(pages[0]);
            BuildProgress(pages[1]);
            BuildDone(pages[2]);
            BuildError(pages[3]);
            ClientSize = new Size(Dpi.S(560), Dpi.S(440));
            Dpi.ScaleTree(this);
            ShowPage(0);
        }

        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Theme.DarkTitleBar(this); }

        void Header(Panel p, string heading, string sub) {
            LogoBox logo = new LogoBox();
            logo.SetBounds(32, 28, 48, 48);
            p.Controls.Add(logo);
            Build.Label(p, heading, 18f, true, Theme.Text, 96, 26, 430, 32);
            Txt t = Build.Label(p, sub, 9.5f, false, Theme.Muted, 96, 58, 430, 36);
            t.Wrap = true; t.VAlign = StringAlignment.Near;
        }

        Toggle Row(Panel p, int y, string text, bool on) {
            Build.Label(p, text, 10f, false, Theme.Text, 32, y, 400, 26);
            Toggle t = new Toggle();
            t.SetBounds(482, y, 46, 26);
            t.SetSilently(on);
            p.Controls.Add(t);
            return t;
        }

        Btn Button(Panel p, string text, BtnKind kind, int x, int w, EventHandler click) {
            Btn b = new Btn();
            b.Text = text; b.Kind = kind;
            // Every button sits on the same bottom line at y = 380.
            b.SetBounds(x, 380, w, 40);
            b.Click += click;
            p.Controls.Add(b);
            return b;
        }

        void BuildOptions(Panel p) {
            string dir;
            // An existing all-users install (1) preselects All users, while a per-user install (0)
            // or none (-1) preselects Just me, so a reinstall defaults to the same scope.
            int existing = InstallEngine.DetectExisting(out dir);
            Header(p, "Install EdgeLink " + InstallEngine.Version, existing < 0
                ? "Share one mouse and keyboard between your PCs."
                : "EdgeLink is already installed in " + dir + ". Installing again updates it and keeps your settings.");
            chUser = new Choice();
            chUser.Glyph = Theme.GAccount; chUser.Title = "Just me"; chUser.Desc = "For your account only - no administrator rights needed";
            chUser.SetBounds(32, 112, 496, 64);
            chAll = new Choice();
            chAll.Glyph = Theme.GShield; chAll.Title = "All users (admin mode)"; chAll.Desc = "Also controls admin windows; asks for administrator rights";
            chAll.SetBounds(32, 184, 496, 64);
            chUser.Selected = existing != 1; chAll.Selected = existing == 1;
            // The two Choice controls behave as a radio pair; both are invalidated so the one that
            // lost selection repaints too.
            chUser.Click += delegate { chUser.Selected = true; chAll.Selected = false; chUser.Invalidate(); chAll.Invalidate(); };
            chAll.Click += delegate { chAll.Selected = true; chUser.Selected = false; chUser.Invalidate(); chAll.Invalidate(); };
            p.Controls.Add(chUser); p.Controls.Add(chAll);
            tDesktop = Row(p, 262, "Desktop shortcut", true);
            tStartup = Row(p, 296, "Start with Windows", false);
            tLaunch = Row(p, 330, "Open EdgeLink when setup is done", true);
            Button(p, "Cancel", BtnKind.Ghost, 268, 110, delegate { Close(); });
            Button(p, "Install", BtnKind.Primary, 388, 140, delegate { Install(); });
        }

        void BuildConfirm(Panel p) {
            Header(p, "Uninstall EdgeLink", "This removes EdgeLink from " + uninstall.Dir + ", with its shortcuts and registry entries.");
            tRemove = Row(p, 130, "Also remove my settings (pairing key, layout, license)", false);
            Button(p, "Cancel", BtnKind.Ghost, 268, 110, delegate { Close(); });
            Button(p, "Uninstall", BtnKind.Danger, 388, 140, delegate { Uninstall(); });
        }

        void BuildProgress(Panel p) {
            Header(p, uninstall == null ? "Installing…" : "Uninstalling…", "This takes a few seconds.");
            bar = new Marquee();
            bar.SetBounds(32, 180, 496, 10);
            p.Controls.Add(bar);
            step = Build.Label(p, "", 10f, false, Theme.Muted, 32, 200, 496, 24);
        }

        void BuildDone(Panel p) {
            Badge b = new Badge();
            b.SetBounds(248, 70, 64, 64);
            p.Controls.Add(b);
            doneTitle = Build.Label(p, uninstall == null ? "EdgeLink is installed" : "EdgeLink was removed", 18f, true, Theme.Text, 32, 150, 496, 34);
            doneTitle.Align = StringAlignment.Center;
            doneText = Build.Label(p, uninstall == null ? "Install EdgeLink on your other PCs too, then pair them with the same key." : "Thanks for using EdgeLink.", 10f, false, Theme.Muted, 32, 190, 496, 44);
            doneText.Align = StringAlignment.Center; doneText.Wrap = true;
            Button(p, "Finish", BtnKind.Primary, 388, 140, delegate { Finish(); });
        }

        void BuildError(Panel p) {
            Badge b = new Badge();
            b.Good = false;
            b.SetBounds(248, 70, 64, 64);
            p.Controls.Add(b);
            title = Build.Label(p, uninstall == null ? "Setup could not finish" : "Uninstall could not finish", 18f, true, Theme.Text, 32, 150, 496, 34);
            title.Align = StringAlignment.Center;
            errText = Build.Label(p, "", 10f, false, Theme.Muted, 32, 190, 496, 150);
            errText.Align = StringAlignment.Center; errText.Wrap = true; errText.VAlign = StringAlignment.Near;
            Button(p, "Close", BtnKind.Secondary, 388, 140, delegate { Close(); });
        }

        void ShowPage(int idx) {
            for (int i = 0; i < pages.Length; i++) pages[i].Visible = i == idx;
            // The marquee sweeps only while the progress page shows; on every other page it is
            // drawn as a full bar.
            bar.Done = idx != 1;
        }

        /// <summary>Shows a page with sample content, for the /shot switch.</summary>
        public void Shot(int page) {
            // Sample text is needed only on the progress and error pages.
            if (page == 1) step.Text = "Copying files…";
            if (page == 3) errText.Text = "Could not create the EdgeLink startup task (administrator mode).";
            ShowPage(page);
            Refresh();
        }

        void Fail(string message) {
            // Called from the worker thread, so the label and page change are posted to the UI
            // thread.
            BeginInvoke(new Action(delegate { errText.Text = message; ShowPage(3); }));
        }

        void Progress(string s) {
            BeginInvoke(new Action(delegate { step.Text = s; }));
        }

        void Install() {
            // Control state is read here on the UI thread before the worker starts, so the worker
            // never touches controls.
            bool machine = chAll.Selected, desktop = tDesktop.Checked, startup = tStartup.Checked;
            ShowPage(1);
            // As a background thread it does not keep the process alive once the window is closed.
            new System.Threading.Thread(delegate() {
                try {
                    SetupOptions o = SetupOptions.For(machine);
                    o.DesktopShortcut = desktop; o.StartWithWindows = startup;
                    // Without elevation this same executable is started with runas and
                    // /install-machine, with the toggles passed as "1" or "0". The child's exit
                    // code and its ErrFile message decide the result.
                    if (machine && !Elevation.IsAdmin) {
                        // All users needs admin rights: an elevated copy of this setup does the work.
                        Progress("Waiting for administrator rights…");
                        ProcessStartInfo psi = new ProcessStartInfo(Assembly.GetExecutingAssembly().Location,
                            "/install-machine /desktop " + (desktop ? "1" : "0") + " /startup " + (startup ? "1" : "0"));
                        psi.UseShellExecute = true;
                        psi.Verb = "runas";
                        // Process.Start throws Win32Exception when the elevation prompt is
                        // refused, which the first catch below turns into its own message.
                        using (Process child = Process.Start(psi)) {
                            child.WaitForExit();
                            if (child.ExitCode != 0) { string err = SetupProgram.ReadError(); Fail(err.Length > 0 ? err : "The administrator install failed."); return; }
                        }
                    } else InstallEngine.Install(o, Progress);
                    // In the elevated path o came from the same For(true) the child uses, so its
                    // Dir is the real install folder for Finish.
                    installed = o;
                    BeginInvoke(new Action(delegate { ShowPage(2); }));
                } catch (System.ComponentModel.Win32Exception) { Fail("Administrator rights were not given, so nothing was installed for all users."); }
                catch (Exception ex) { Fail(ex.Message); }
            }) { IsBackground = true }.Start();
        }

        void Uninstall() {
            bool remove = tRemove.Checked;
            ShowPage(1);
            new System.Threading.Thread(delegate() {
                try {
                    // Removes whatever the SetupOptions passed to the constructor describe.
                    InstallEngine.Uninstall(uninstall, remove, Progress);
                    BeginInvoke(new Action(delegate { ShowPage(2); }));
                } catch (Exception ex) { Fail(ex.Message); }
            }) { IsBackground = true }.Start();
        }

        void Finish() {
            // In uninstall mode installed stays null, so the && stops before tLaunch, which exists
            // only on the install options page.
            if (installed != null && tLaunch.Checked) {
                // A launch failure switches to the error page instead of closing the wizard.
                try { Process.Start(new ProcessStartInfo(InstallEngine.ExePath(installed)) { UseShellExecute = true, WorkingDirectory = installed.Dir }); }
                catch (Exception ex) { errText.Text = "EdgeLink is installed but could not be opened: " + ex.Message; ShowPage(3); return; }
            }
            Close();
        }
    }
}
