using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace EdgeLink
{
    /// <summary>Sidebar status: a coloured dot, a title and a line under it.</summary>
    internal sealed class StatusView : Surface
    {
        Color dot = Theme.Muted;
        string title = "", sub = "";

        public StatusView() { Size = new Size(200, 52); }

        public void Set(Color color, string title, string sub)
        {
            // Nothing is repainted when the state is unchanged; the ticker calls this every second.
            if (dot == color && this.title == title && this.sub == sub) return;
            dot = color; this.title = title; this.sub = sub;
            Invalidate();
        }

        protected override void Paint96(Graphics g)
        {
            int w = LW, h = LH;
            using (var b = new SolidBrush(Theme.Card)) Gfx.FillRound(g, b, new RectangleF(0.5f, 0.5f, w - 1.5f, h - 1.5f), 12f);
            using (var b = new SolidBrush(Color.FromArgb(60, dot))) g.FillEllipse(b, 10, h / 2f - 9, 18, 18);
            using (var b = new SolidBrush(dot)) g.FillEllipse(b, 14, h / 2f - 5, 10, 10);
            Gfx.Text(g, title, Theme.Font(10f, true), Theme.Text, new RectangleF(38, 6, w - 44, h / 2f - 4));
            Gfx.Text(g, sub, Theme.Font(8.5f, false), Theme.Muted, new RectangleF(38, h / 2f, w - 44, h / 2f - 6));
        }
    }

    /// <summary>Thin progress track for the licence's remaining time.</summary>
    internal sealed class LicBar : Surface
    {
        // 0 to 1.
        public double Fraction;
        public Color Tone = Theme.Accent2;

        public LicBar() { Size = new Size(300, 10); }

        protected override void Paint96(Graphics g)
        {
            int w = LW, h = LH;
            var track = new RectangleF(0, 0, w - 1, h - 1);
            using (var b = new SolidBrush(Theme.Card2)) Gfx.FillRound(g, b, track, h / 2f);
            float fw = (float)(Math.Max(0, Math.Min(1, Fraction)) * (w - 1));
            if (fw < 1) return;
            using (var b = new LinearGradientBrush(track, Tone, Color.FromArgb(160, Tone), 0f))
                Gfx.FillRound(g, b, new RectangleF(0, 0, fw, h - 1), h / 2f);
        }
    }

    /// <summary>Clickable text that underlines on hover.</summary>
    internal sealed class LinkTxt : Surface
    {
        public float Pt = 9f;
        public StringAlignment Align = StringAlignment.Near;
        public Color Tone = Theme.Accent2;
        bool hover;

        public LinkTxt()
        {
            Cursor = Cursors.Hand;
            Size = new Size(120, 18);
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

        protected override void Paint96(Graphics g)
        {
            Font f = hover ? new Font(Theme.Font(Pt, false), FontStyle.Underline) : Theme.Font(Pt, false);
            Gfx.Text(g, Text, f, hover ? Theme.Text : Tone, new RectangleF(0, 0, LW, LH), Align, StringAlignment.Center);
            if (hover) f.Dispose();
        }
    }

    /// <summary>Message strip under the sign-in form; hidden while it has no text.</summary>
    internal sealed class Banner : Surface
    {
        Color tone = Theme.Accent2;

        public Banner() { Size = new Size(400, 56); Visible = false; }

        public void Set(string text, Color color)
        {
            tone = color;
            Text = text ?? "";
            Visible = Text.Length > 0;
            Invalidate();
        }

        protected override void Paint96(Graphics g)
        {
            int w = LW, h = LH;
            var r = new RectangleF(0.5f, 0.5f, w - 1.5f, h - 1.5f);
            using (var b = new SolidBrush(Color.FromArgb(38, tone))) Gfx.FillRound(g, b, r, 10f);
            using (var p = new Pen(Color.FromArgb(110, tone))) Gfx.DrawRound(g, p, r, 10f);
            using (var b = new SolidBrush(tone)) Gfx.FillRound(g, b, new RectangleF(0.5f, 8, 4, h - 16), 2f);
            Gfx.Paragraph(g, Text, Theme.Font(9.5f, false), Theme.Text, new RectangleF(16, 8, w - 28, h - 12), StringAlignment.Near);
        }
    }

    /// <summary>The licence gate's left side: the mark, the name and what EdgeLink does.</summary>
    internal sealed class BrandPanel : Surface
    {
        static readonly string[] Points =
        {
            "Move the mouse across the edge to the next PC",
            "Copy on one PC, paste on another",
            "See a client PC's screen in a window",
            "Encrypted end to end on your own network",
        };

        public BrandPanel() { Size = new Size(420, 660); }

        protected override void Paint96(Graphics g)
        {
            int w = LW, h = LH;
            using (var b = new LinearGradientBrush(new Rectangle(0, 0, w, h), Theme.Sidebar, Color.FromArgb(28, 30, 70), 60f))
                g.FillRectangle(b, 0, 0, w, h);
            LogoPainter.Draw(g, new RectangleF(48, 70, 64, 64), true);
            Gfx.Text(g, "EdgeLink", Theme.Font(24f, true), Theme.Text, new RectangleF(48, 150, w - 96, 44));
            Gfx.Text(g, "One keyboard, every PC", Theme.Font(11f, false), Theme.Muted, new RectangleF(48, 194, w - 96, 24));
            for (int i = 0; i < Points.Length; i++)
            {
                float y = 270 + i * 44;
                Gfx.Text(g, Theme.GCheck, Theme.Icons(11f), Theme.Accent2, new RectangleF(48, y, 24, 28), StringAlignment.Center, StringAlignment.Center);
                Gfx.Text(g, Points[i], Theme.Font(10f, false), Theme.Text, new RectangleF(80, y, w - 120, 28));
            }
        }
    }
}
