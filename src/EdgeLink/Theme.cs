/*
 * Holds the shared palette, icon glyph strings and a lazily filled font cache, plus helpers that
 * paint rounded shapes and single-line or wrapped text. Txt ties them together: on each paint it
 * picks a cached font from Theme and hands its text or glyph to Gfx to lay out within its own
 * rectangle. Fonts are cached per kind, point size and weight, so repeated paints reuse one Font
 * object. DarkTitleBar stands apart and only sets a form's native window attributes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace EdgeLink
{
    // ---- theme ---------------------------------------------------------
    static class Theme
    {
        // Segoe MDL2 Assets glyph code points - every icon.
        public const string GHome = "\uE80F", GMonitor = "\uE7F4", GSettings = "\uE713";
        public const string GActivity = "\uE9D9", GMinus = "\uE738", GPlus = "\uE710";
        public const string GCopy = "\uE8C8", GRefresh = "\uE72C", GPlay = "\uE768", GStop = "\uE71A";
        public const string GShield = "\uEA18", GCheck = "\uE73E";
        public const string GLaptop = "\uE7F8", GGlobe = "\uE774", GAccount = "\uE77B", GKeyboard = "\uE765";

        public static readonly Color Bg = Color.FromArgb(12, 15, 28);
        public static readonly Color Sidebar = Color.FromArgb(16, 19, 36);
        public static readonly Color Card = Color.FromArgb(22, 26, 46);
        public static readonly Color Card2 = Color.FromArgb(31, 36, 62);
        public static readonly Color Border = Color.FromArgb(43, 49, 82);
        public static readonly Color Text = Color.FromArgb(232, 235, 247);
        public static readonly Color Muted = Color.FromArgb(139, 146, 172);
        public static readonly Color Accent = Color.FromArgb(99, 102, 241);
        public static readonly Color Accent2 = Color.FromArgb(6, 182, 212);
        public static readonly Color Green = Color.FromArgb(34, 197, 94);
        public static readonly Color Red = Color.FromArgb(239, 68, 68);
        public static readonly Color Amber = Color.FromArgb(245, 158, 11);

        /// <summary>
        /// Shared by Font, Mono and Icons. Keys start with "f", "m" or "i", so the same point size
        /// in different faces never collides, and nothing here removes entries.
        /// </summary>
        static readonly Dictionary<string, Font> fonts = new Dictionary<string, Font>();

        // Fonts are device-pixel fonts (used with GraphicsUnit.Pixel) sized for 96
        // DPI - i.e. "points * 96/72", nothing more.
        static Font Get(string key, string face, float px)
        {
            // Lookup and insert happen under one lock, so two threads asking for the same key get
            // one shared Font. The chained assignment stores the new font and returns it in one
            // step.
            lock (fonts) { Font f; if (!fonts.TryGetValue(key, out f)) fonts[key] = f = new Font(face, px, GraphicsUnit.Pixel); return f; }
        }
        /// <summary>
        /// For example, Font(10, false) uses the key "f10r" and a 13.33-pixel Segoe UI, while
        /// Font(10, true) uses "f10b" with the Semibold face. Because pt is part of the key, 10 and
        /// 10.5 get separate entries.
        /// </summary>
        public static Font Font(float pt, bool bold) { return Get("f" + pt + (bold ? "b" : "r"), bold ? "Segoe UI Semibold" : "Segoe UI", pt * 96f / 72f); }
        public static Font Mono(float pt) { return Get("m" + pt, "Consolas", pt * 96f / 72f); }
        public static Font Icons(float pt) { return Get("i" + pt, "Segoe MDL2 Assets", pt * 96f / 72f); }

        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        public static void DarkTitleBar(Form f)
        {
            // Any exception, such as the DLL or the call being unavailable, is swallowed, and
            // return codes are not checked. Where an attribute is unsupported, the title bar
            // simply stays as it was.
            try
            {
                int on = 1;
                DwmSetWindowAttribute(f.Handle, 20, ref on, 4);   // DWMWA_USE_IMMERSIVE_DARK_MODE
                DwmSetWindowAttribute(f.Handle, 19, ref on, 4);   // pre-20H1 Windows 10
                // Packs the colour as a COLORREF with red in the low byte. Bg (12, 15, 28) gives
                // 12 + 15*256 + 28*65536 = 1838860.
                int col = Bg.R | (Bg.G << 8) | (Bg.B << 16);      // DWMWA_CAPTION_COLOR = match page
                DwmSetWindowAttribute(f.Handle, 35, ref col, 4);
            }
            catch { }
        }
    }

    // ---- rounded-corner painting helpers ---------------------------------
    static class Gfx
    {
        public static void Quality(Graphics g)
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        }
        public static void FillRound(Graphics g, Brush b, RectangleF r, float rad)
        { using (var p = LogoPainter.RoundRect(r, rad)) g.FillPath(b, p); }
        public static void DrawRound(Graphics g, Pen pen, RectangleF r, float rad)
        { using (var p = LogoPainter.RoundRect(r, rad)) g.DrawPath(pen, p); }
        /// <summary>
        /// With NoWrap and ellipsis trimming, text wider than r ends in an ellipsis instead of
        /// spilling onto a second line.
        /// </summary>
        public static void Text(Graphics g, string s, Font f, Color c, RectangleF r,
            StringAlignment h, StringAlignment v)
        {
            using (var sf = new StringFormat(StringFormatFlags.NoWrap))
            using (var b = new SolidBrush(c))
            { sf.Alignment = h; sf.LineAlignment = v; sf.Trimming = StringTrimming.EllipsisCharacter; g.DrawString(s, f, b, r, sf); }
        }
        public static void Text(Graphics g, string s, Font f, Color c, RectangleF r)
        { Text(g, s, f, c, r, StringAlignment.Near, StringAlignment.Center); }
        /// <summary>
        /// Unlike Text, this uses a default StringFormat, so lines wrap at r's width and start at
        /// the top. Only horizontal alignment can be set.
        /// </summary>
        public static void Paragraph(Graphics g, string s, Font f, Color c, RectangleF r, StringAlignment h)
        {
            using (var sf = new StringFormat()) using (var b = new SolidBrush(c))
            { sf.Alignment = h; g.DrawString(s, f, b, r, sf); }
        }
    }

    // Static text that fills its Size and respects alignment.
    sealed class Txt : Surface
    {
        public float Pt = 10f; public Color Color = Theme.Text; public bool Bold, Wrap, Mono;
        public StringAlignment Align = StringAlignment.Near;
        public StringAlignment VAlign = StringAlignment.Center;
        public string Glyph;
        public Txt() { Size = new Size(100, 20); }
        /// <summary>
        /// Returns this so a new Txt can be set up inline. Invalidate forces a repaint even when
        /// only Pt, Bold or Color changed, which OnTextChanged alone would miss.
        /// </summary>
        public Txt Set(string text, float pt, bool bold, Color color)
        { Text = text; Pt = pt; Bold = bold; Color = color; Invalidate(); return this; }
        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
        protected override void Paint96(Graphics g)
        {
            var r = new RectangleF(0, 0, LW, LH);
            // A set Glyph takes precedence over Mono and Bold and draws in the icon font at the
            // same Pt. Otherwise Mono takes precedence over Bold.
            Font f = Glyph != null ? Theme.Icons(Pt) : (Mono ? Theme.Mono(Pt) : Theme.Font(Pt, Bold));
            string s = Glyph != null ? Glyph : Text;
            // Wrap switches to Paragraph, which ignores VAlign.
            if (Wrap) Gfx.Paragraph(g, s, f, Color, r, Align);
            else Gfx.Text(g, s, f, Color, r, Align, VAlign);
        }
    }
}
