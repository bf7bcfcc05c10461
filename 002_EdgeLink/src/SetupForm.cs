using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
namespace EdgeLink {
    /// <summary>Base of the owner-drawn controls: paints in 96-dpi units over the parent's background.</summary>
    internal abstract class Surface : Control {
        /// <summary>
        /// Draws in 96-dpi units; OnPaint applies the scale transform before calling this.
        /// </summary>
        protected abstract void Paint96(Graphics g);

        protected Surface() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // The control is not selectable, so it never takes focus or a tab stop.
            SetStyle(ControlStyles.Selectable, false);
        }

        /// <summary>
        /// LW and LH round the size, while P truncates mouse coordinates.
        /// </summary>
        protected int LW { get { return (int)Math.Round(Width / Dpi.K); } }
        protected int LH { get { return (int)Math.Round(Height / Dpi.K); } }
        protected Color ParentBack { get { return Parent == null ? Theme.Bg : Parent.BackColor; } }
        protected Point P(MouseEventArgs e) { return new Point((int)(e.X / Dpi.K), (int)(e.Y / Dpi.K)); }

        /// <summary>
        /// Left empty on purpose. OnPaint clears to the parent's colour instead, which gives fake
        /// transparency without flicker.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) { }
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.Clear(ParentBack);
            // The clear happens before the transform, so the whole surface is cleared in device
            // pixels.
            g.ScaleTransform(Dpi.K, Dpi.K);
            Gfx.Quality(g);
            Paint96(g);
        }
    }

    /// <summary>Indeterminate bar: a light band sweeping along a dark track.</summary>
    internal sealed class Marquee : Surface {
        float pos;            // position of the lit band's centre
        /// <summary>
        /// The timer keeps running while Done; only the painting changes.
        /// </summary>
        public bool Done;     // true: bar fills completely
        readonly Timer t = new Timer();

        public Marquee() {
            Size = new Size(394, 10);
            // A tick every 16 ms gives about 60 frames per second. Moving 0.012 per tick over the
            // range -0.5 to 1.5 gives about 167 ticks, roughly 2.7 s per sweep.
            t.Interval = 16;
            t.Tick += delegate {
                pos += 0.012f;
                // Starting at -0.5 lets the band (0.35 of the width) enter and leave fully off the
                // track before it wraps.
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
            float band = w * 0.35f;
            float x = Done ? 0 : pos * w - band / 2f;
            float bw = Done ? w : band;
            // The band is clipped to the track. For example, with w=394 and pos=0, the band is
            // about 137.9 wide, x is -68.95, and the bar spans 0 to 68.95.
            RectangleF bar = new RectangleF(Math.Max(0, x), 0, Math.Min(w, x + bw) - Math.Max(0, x), h);
            // Slivers at the ends of a sweep are not drawn.
            if (bar.Width <= 1) return;
            // The gradient rectangle is 1 px wider on each side so the tiling seam of GDI+ falls
            // outside the bar.
            using (LinearGradientBrush b = new LinearGradientBrush(new RectangleF(bar.X - 1, 0, bar.Width + 2, h), Theme.Accent, Theme.Accent2, 0f))
                Gfx.FillRound(g, b, bar, h / 2f);
        }
    }

    /// <summary>Round check/cross badge for the finish pages (Good = showing a check).</summary>
    internal sealed class Badge : Surface {
        public bool Good = true;
        public Badge() { Size = new Size(64, 64); }
        protected override void Paint96(Graphics g) {
            RectangleF r = new RectangleF(2, 2, LW - 4, LH - 4);
            // A faint halo (alpha 40) fills the whole control. The solid disc is inset 8 units: 2
            // from r plus 6.
            using (SolidBrush b = new SolidBrush(Color.FromArgb(40, Good ? Theme.Accent2 : Theme.Red))) g.FillEllipse(b, 0, 0, LW, LH);
            if (Good) { using (LinearGradientBrush b = new LinearGradientBrush(r, Theme.Accent, Theme.Accent2, 45f)) g.FillEllipse(b, r.X + 6, r.Y + 6, r.Width - 12, r.Height - 12); }
            else { using (SolidBrush b = new SolidBrush(Theme.Red)) g.FillEllipse(b, r.X + 6, r.Y + 6, r.Width - 12, r.Height - 12); }
            Gfx.Text(g, Good ? "\uE73E" : "\uE711", Theme.Icons(20), Color.White, r, StringAlignment.Center, StringAlignment.Center);
        }
    }
}
