/*
 * Owner-drawn WinForms controls for the app's interface: gradient buttons, a switch, rounded cards
 * and text fields, sidebar items, selectable choice cards, a numeric stepper, a logo tile, a label
 * factory, and a canvas that shows a remote screen and forwards mouse input. Most derive from
 * Surface and draw in an overridden Paint96 against LW and LH, while Card and Field derive from
 * Panel and scale their own Graphics by Dpi.K. Hover, press, enable, text and value changes call
 * Invalidate so the next paint reflects the new state. Toggle and Stepper raise change events from
 * their property setters, and their SetSilently methods update state without raising them.
 * ViewCanvas reads its frame bitmap under BackLock, so code that swaps Back should hold the same
 * lock.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace EdgeLink
{
    /// <summary>Custom gradient button (primary/secondary/ghost/danger).</summary>
    internal sealed class Btn : Surface
    {
        /// <summary>
        /// Paint96 switches on Kind; Secondary, and any value without its own case, falls to the
        /// default branch (filled card with a border).
        /// </summary>
        public BtnKind Kind = BtnKind.Secondary;
        /// <summary>
        /// A non-empty Glyph switches Paint96 from centered text to an icon-plus-text layout.
        /// </summary>
        public string Glyph = "";
        /// <summary>
        /// Point size of the bold label font; the icon font is drawn one point larger.
        /// </summary>
        public float Pt = 10f;
        /// <summary>
        /// Set by the mouse handlers below and read only in Paint96.
        /// </summary>
        bool hover, down;

        public Btn()
        {
            Cursor = Cursors.Hand;
            Size = new Size(120, 40);
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            hover = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            hover = false;
            // Clearing down as well keeps a press that is dragged off the button from staying
            // drawn as pressed.
            down = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            down = true;
            Invalidate();
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            down = false;
            Invalidate();
            base.OnMouseUp(e);
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            Invalidate();
            base.OnEnabledChanged(e);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            Invalidate();
            base.OnTextChanged(e);
        }

        protected override void Paint96(Graphics g)
        {
            int w = LW, h = LH;
            // The half-pixel inset and the 1.5 reduction keep the 1-pixel border stroke inside the
            // control; a w of 120 gives a 118.5-wide shape.
            var rect = new RectangleF(0.5f, 0.5f, w - 1.5f, h - 1.5f);
            // Radius is capped at 11 but never more than half the height, so short buttons become
            // pills: h = 20 gives r = 10.
            float r = Math.Min(11f, h / 2f);
            // Disabled buttons draw their fills at alpha 110 instead of fully opaque.
            int a = Enabled ? 255 : 110;
            switch (Kind)
            {
                case BtnKind.Primary:
                    using (var b = new LinearGradientBrush(rect, Color.FromArgb(a, Theme.Accent), Color.FromArgb(a, Theme.Accent2), 0f))
                    Gfx.FillRound(g, b, rect, r);
                    break;
                case BtnKind.Danger:
                    using (var b = new SolidBrush(Color.FromArgb(a, Color.FromArgb(0xB9, 0x32, 0x3C))))
                    Gfx.FillRound(g, b, rect, r);
                    break;
                case BtnKind.Ghost:
                    // Ghost buttons have no background at all until hovered, and then only a faint
                    // 60-alpha fill.
                    if (hover)
                        using (var b = new SolidBrush(Color.FromArgb(60, Theme.Card2)))
                        Gfx.FillRound(g, b, rect, r);
                    break;
                default:
                    using (var b = new SolidBrush(Color.FromArgb(a, Theme.Card2)))
                    Gfx.FillRound(g, b, rect, r);
                    using (var p = new Pen(Color.FromArgb(a, Theme.Border)))
                    Gfx.DrawRound(g, p, rect, r);
                    break;
            }

            // White hover highlight at alpha 28; while pressed its alpha drops to 0 so only the
            // dark press overlay below shows. Ghost is skipped because it has its own hover fill.
            if (Enabled && hover && Kind != BtnKind.Ghost)
                using (var b = new SolidBrush(Color.FromArgb(down ? 0 : 28, 255, 255, 255)))
                Gfx.FillRound(g, b, rect, r);
            if (Enabled && down)
                using (var b = new SolidBrush(Color.FromArgb(40, 0, 0, 0)))
                Gfx.FillRound(g, b, rect, r);

            // White text for Primary and Danger, muted for Ghost, then Secondary is overridden to
            // Theme.Text; disabled text uses alpha 130.
            var fg = Color.FromArgb(Enabled ? 255 : 130, Kind == BtnKind.Ghost ? Theme.Muted : Color.White);
            if (Kind == BtnKind.Secondary)
                fg = Color.FromArgb(Enabled ? 255 : 130, Theme.Text);
            var font = Theme.Font(Pt, true);
            if (Glyph.Length > 0)
            {
                // Glyph and text are centered as one group: a 22-wide glyph box plus a 2-unit gap
                // gives the 24. With w = 120 and text 60 wide, total = 84, x0 = 18, the glyph
                // spans 18–40 and the text starts at 42.
                var m = g.MeasureString(Text, font);
                float total = 24f + m.Width;
                float x0 = (w - total) / 2f;
                Gfx.Text(g, Glyph, Theme.Icons(Pt + 1f), fg, new RectangleF(x0, 0, 22, h),
                    StringAlignment.Center, StringAlignment.Center);
                // Eight extra units of width leave slack so the measured text is not clipped.
                Gfx.Text(g, Text, font, fg, new RectangleF(x0 + 24, 0, m.Width + 8, h));
            }
            else
            {
                Gfx.Text(g, Text, font, fg, new RectangleF(0, 0, w, h),
                    StringAlignment.Center, StringAlignment.Center);
            }
        }
    }

    /// <summary>iOS-style switch toggle.</summary>
    internal sealed class Toggle : Surface
    {
        /// <summary>
        /// Backing field read by Paint96; change it through Checked or SetSilently so the control
        /// repaints.
        /// </summary>
        bool on;
        public event EventHandler CheckedChanged;

        public Toggle()
        {
            Size = new Size(46, 26);
            Cursor = Cursors.Hand;
        }

        public bool Checked
        {
            get { return on; }
            set
            {
                // Only a real change raises CheckedChanged; the handler is copied to a local
                // before the null test and the call.
                if (on != value)
                {
                    on = value;
                    Invalidate();
                    var h = CheckedChanged;
                    if (h != null) h(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Sets the state and repaints without raising CheckedChanged, for syncing the switch from
        /// code without triggering handlers.
        /// </summary>
        public void SetSilently(bool v)
        {
            on = v;
            Invalidate();
        }

        protected override void OnClick(EventArgs e)
        {
            // A disabled switch ignores the click, but base.OnClick still runs so Click
            // subscribers are notified either way.
            if (Enabled) Checked = !Checked;
            base.OnClick(e);
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            Invalidate();
            base.OnEnabledChanged(e);
        }

        protected override void Paint96(Graphics g)
        {
            // Track rectangle inset by 1 on the left and top and shrunk by 3 overall.
            var rect = new RectangleF(1f, 1f, LW - 3, LH - 3);
            int a = Enabled ? 255 : 110;
            if (on)
                using (var b = new LinearGradientBrush(rect, Color.FromArgb(a, Theme.Accent), Color.FromArgb(a, Theme.Accent2), 0f))
                Gfx.FillRound(g, b, rect, rect.Height / 2f);
            else
            {
                using (var b = new SolidBrush(Color.FromArgb(a, Theme.Card2)))
                Gfx.FillRound(g, b, rect, rect.Height / 2f);
                using (var p = new Pen(Color.FromArgb(a, Theme.Border)))
                Gfx.DrawRound(g, p, rect, rect.Height / 2f);
            }
            // Knob diameter leaves a 3-unit gap around it. For a 46 by 26 size the track is 43 by
            // 23, the knob is 17, and it sits at x = 4 when off or 24 when on.
            float d = rect.Height - 6f;
            float x = on ? rect.Right - d - 3f : rect.X + 3f;
            using (var b = new SolidBrush(Color.FromArgb(a, Color.White)))
                g.FillEllipse(b, x, rect.Y + 3f, d, d);
        }
    }

    /// <summary>Card container with 14px corner radius.</summary>
    internal sealed class Card : Panel
    {
        public Card()
        {
            // OnPaintBackground is emptied because OnPaint clears the whole surface itself.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Card;
        }

        protected override void OnPaintBackground(PaintEventArgs e) { }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // Clearing to the parent's color makes the corners outside the rounded shape blend
            // into the container.
            g.Clear(Parent != null ? Parent.BackColor : Theme.Bg);
            // Dividing Width and Height by the same factor passed to ScaleTransform makes the
            // rectangle cover the control after scaling.
            g.ScaleTransform(Dpi.K, Dpi.K);
            Gfx.Quality(g);
            var rect = new RectangleF(0.5f, 0.5f, Width / Dpi.K - 1.5f, Height / Dpi.K - 1.5f);
            using (var b = new SolidBrush(Theme.Card)) Gfx.FillRound(g, b, rect, 14f);
            using (var p = new Pen(Theme.Border)) Gfx.DrawRound(g, p, rect, 14f);
        }
    }

    /// <summary>Rounded text field (custom-drawn border, native TextBox inside).</summary>
    internal sealed class Field : Panel
    {
        /// <summary>
        /// The native TextBox that holds the text; callers read and write it through Box, while the
        /// panel only draws the frame around it.
        /// </summary>
        public readonly TextBox Box = new TextBox();
        string placeholder = "";
        bool focused, mono;

        /// <summary>
        /// Win32 SendMessage overload with a string lParam, used here to set the cue banner.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        public string Placeholder
        {
            get { return placeholder; }
            // Null is stored as an empty string, so ApplyCue never sends null.
            set { placeholder = value ?? ""; ApplyCue(); }
        }

        /// <summary>
        /// The message needs a window handle; if none exists yet, the HandleCreated hook in the
        /// constructor reapplies the text later, so a placeholder set early is not lost. A wParam
        /// of 1 keeps the cue visible while the box has focus.
        /// </summary>
        void ApplyCue()
        {
            if (Box.IsHandleCreated)
                SendMessage(Box.Handle, 0x1501, (IntPtr)1, placeholder); // EM_SETCUEBANNER
        }

        public Field()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Card2;
            Height = 38;
            Box.BorderStyle = BorderStyle.None;
            Box.BackColor = Theme.Card2;
            Box.ForeColor = Theme.Text;
            Box.HandleCreated += (s, e) => ApplyCue();
            // The focused flag drives the accent-colored, thicker border in OnPaint.
            Box.GotFocus += (s, e) => { focused = true; Invalidate(); };
            Box.LostFocus += (s, e) => { focused = false; Invalidate(); };
            Box.TextChanged += (s, e) => Invalidate();
            Controls.Add(Box);
            ApplyFont();
        }

        public bool Mono
        {
            get { return mono; }
            // Switching fonts changes Box.PreferredHeight, so the box is laid out again after
            // ApplyFont.
            set { mono = value; ApplyFont(); LayoutBox(); }
        }

        void ApplyFont()
        {
            // Points are converted to pixels at 96 DPI and then multiplied by Dpi.K: 10 pt becomes
            // about 13.33 px before that factor.
            float pt = mono ? 11f : 10f;
            Box.Font = new Font(mono ? "Consolas" : "Segoe UI",
                pt * 96f / 72f * Dpi.K, GraphicsUnit.Pixel);
        }

        protected override void OnPaintBackground(PaintEventArgs e) { }

        protected override void OnResize(EventArgs eventargs)
        {
            base.OnResize(eventargs);
            LayoutBox();
        }

        /// <summary>
        /// Horizontal padding leaves the box at least 10 wide; the box is then centered vertically
        /// and never placed above y = 1. With Height 38 and PreferredHeight 22, Top = 8.
        /// </summary>
        void LayoutBox()
        {
            int pad = Dpi.S(12);
            Box.Width = Math.Max(10, Width - 2 * pad);
            Box.Left = pad;
            Box.Top = Math.Max(1, (Height - Box.PreferredHeight) / 2);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : Theme.Bg);
            g.ScaleTransform(Dpi.K, Dpi.K);
            Gfx.Quality(g);
            float w = Width / Dpi.K, h = Height / Dpi.K;
            var rect = new RectangleF(0.5f, 0.5f, w - 1.5f, h - 1.5f);
            using (var b = new SolidBrush(Theme.Card2)) Gfx.FillRound(g, b, rect, 10f);
            // A focused field gets an accent border 1.6 wide instead of the plain 1-wide border.
            using (var p = new Pen(focused ? Theme.Accent : Theme.Border, focused ? 1.6f : 1f))
                Gfx.DrawRound(g, p, rect, 10f);
        }
    }

    /// <summary>Sidebar navigation item.</summary>
    internal sealed class NavItem : Surface
    {
        /// <summary>
        /// A plain field with no Invalidate; callers must repaint after changing it.
        /// </summary>
        public bool Selected;
        public string Glyph = "";
        bool hover;

        public NavItem()
        {
            Cursor = Cursors.Hand;
            Size = new Size(200, 44);
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            hover = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            hover = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            Invalidate();
            base.OnTextChanged(e);
        }

        protected override void Paint96(Graphics g)
        {
            int w = LW, h = LH;
            var rect = new RectangleF(0, 0, w - 1, h - 1);
            // Selected items get a solid Card2 background; hovered but unselected items get a
            // 70-alpha version of it.
            if (Selected || hover)
                using (var b = new SolidBrush(Selected ? Theme.Card2 : Color.FromArgb(70, Theme.Card2)))
                Gfx.FillRound(g, b, rect, 11f);
            // Accent bar 4 wide on the left with a vertical (90°) gradient. The brush rectangle
            // extends one unit past the bar on each end so the gradient covers it: with h = 44 the
            // brush spans 10–34 and the bar 11–33.
            if (Selected)
                using (var b = new LinearGradientBrush(new RectangleF(0, 10, 4, h - 20),
                    Theme.Accent, Theme.Accent2, 90f))
                    Gfx.FillRound(g, b, new RectangleF(0, 11, 4, h - 22), 2f);
            var fg = Selected ? Theme.Text : Theme.Muted;
            // Glyph column spans x 14–44; the label starts at 50 and keeps 6 units clear at the
            // right.
            Gfx.Text(g, Glyph, Theme.Icons(13f),
                Selected ? Theme.Accent2 : fg, new RectangleF(14, 0, 30, h),
                StringAlignment.Center, StringAlignment.Center);
            Gfx.Text(g, Text, Theme.Font(10.5f, Selected), fg, new RectangleF(50, 0, w - 56, h));
        }
    }

    /// <summary>Selectable card with icon, title, description and radio dot.</summary>
    internal sealed class Choice : Surface
    {
        /// <summary>
        /// Selected, Title and Desc are plain fields with no Invalidate, so callers must repaint
        /// after changing them.
        /// </summary>
        public bool Selected;
        public string Glyph = "";
        public string Title = "";
        public string Desc = "";
        bool hover;

        public Choice()
        {
            Cursor = Cursors.Hand;
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            hover = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            hover = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            Invalidate();
            base.OnEnabledChanged(e);
        }

        protected override void Paint96(Graphics g)
        {
            int w = LW, h = LH;
            var rect = new RectangleF(0.5f, 0.5f, w - 1.5f, h - 1.5f);
            // A selected card keeps full alpha even when disabled, so the chosen option stays
            // readable.
            int a = Enabled || Selected ? 255 : 120;
            // Selected cards get a 40-alpha accent tint; the hover fill applies only when the
            // control is enabled.
            using (var b = new SolidBrush(Selected ? Color.FromArgb(40, Theme.Accent)
                : hover && Enabled ? Theme.Card2 : Theme.Card))
                Gfx.FillRound(g, b, rect, 12f);
            using (var p = new Pen(Selected ? Theme.Accent : Theme.Border, Selected ? 1.8f : 1f))
                Gfx.DrawRound(g, p, rect, 12f);

            // 40-unit icon tile at x 14, centered vertically (h = 72 gives y = 16); its gradient
            // fades to alpha 90 when the card is not selected.
            var ico = new RectangleF(14, (h - 40) / 2f, 40, 40);
            using (var b = new LinearGradientBrush(ico, Color.FromArgb(Selected ? 255 : 90, Theme.Accent),
                Color.FromArgb(Selected ? 255 : 90, Theme.Accent2), 45f))
                Gfx.FillRound(g, b, ico, 11f);
            Gfx.Text(g, Glyph, Theme.Icons(16f), Color.White, ico,
                StringAlignment.Center, StringAlignment.Center);
            // Title and description run from x 66 to w − 44, leaving the right edge free for the
            // radio dot.
            Gfx.Text(g, Title, Theme.Font(11f, true), Color.FromArgb(a, Theme.Text),
                new RectangleF(66, 12, w - 110, 22));
            Gfx.Text(g, Desc, Theme.Font(9f, false), Color.FromArgb(a, Theme.Muted),
                new RectangleF(66, 34, w - 110, 20));

            // 18-unit ring placed 34 from the right edge; the 9-unit inner dot is offset 4.5 so it
            // sits centered in the ring.
            var dot = new RectangleF(w - 34, h / 2f - 9f, 18, 18);
            using (var p = new Pen(Selected ? Theme.Accent2 : Theme.Border, 1.8f))
                g.DrawEllipse(p, dot);
            if (Selected)
                using (var b = new SolidBrush(Theme.Accent2))
                g.FillEllipse(b, dot.X + 4.5f, dot.Y + 4.5f, 9, 9);
        }
    }

    /// <summary>Compact value stepper [−] value [+].</summary>
    internal sealed class Stepper : Surface
    {
        /// <summary>
        /// Neither Min, Max nor Step validates its input, and changing Min or Max does not re-clamp
        /// the current value; clamping happens only in Value and SetSilently.
        /// </summary>
        int value, min = 0, max = 100, step = 1;
        public string Suffix = "";
        public event EventHandler ValueChanged;

        public Stepper()
        {
            Size = new Size(150, 34);
            Cursor = Cursors.Hand;
        }

        public int Min
        {
            get { return min; }
            set { min = value; }
        }

        public int Max
        {
            get { return max; }
            set { max = value; }
        }

        public int Step
        {
            get { return step; }
            set { step = value; }
        }

        public int Value
        {
            get { return value; }
            set
            {
                // Clamps to [min, max]: with max 100, value 98 and step 5, the result is 100. An
                // unchanged result returns early, so pressing + at the maximum raises no event.
                int v = Math.Max(min, Math.Min(max, value));
                if (v == this.value) return;
                this.value = v;
                Invalidate();
                var h = ValueChanged;
                if (h != null) h(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Clamps like Value but always repaints and never raises ValueChanged.
        /// </summary>
        public void SetSilently(int v)
        {
            value = Math.Max(min, Math.Min(max, v));
            Invalidate();
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            Invalidate();
            base.OnEnabledChanged(e);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            if (!Enabled) return;
            // The point from P(e) is compared against the 38-unit end zones that Paint96 draws as
            // − and +; clicks in the middle region change nothing.
            int x = P(e).X;
            if (x < 38) Value = value - step;
            else if (x > LW - 38) Value = value + step;
            base.OnMouseClick(e);
        }

        protected override void Paint96(Graphics g)
        {
            int w = LW, h = LH;
            var rect = new RectangleF(0.5f, 0.5f, w - 1.5f, h - 1.5f);
            int a = Enabled ? 255 : 110;
            using (var b = new SolidBrush(Color.FromArgb(a, Theme.Card2))) Gfx.FillRound(g, b, rect, 10f);
            using (var p = new Pen(Color.FromArgb(a, Theme.Border))) Gfx.DrawRound(g, p, rect, 10f);
            var color = Color.FromArgb(a, Theme.Text);
            Gfx.Text(g, Theme.GMinus, Theme.Icons(10f), color, new RectangleF(0, 0, 38, h), StringAlignment.Center, StringAlignment.Center);
            Gfx.Text(g, Theme.GPlus, Theme.Icons(10f), color, new RectangleF(w - 38, 0, 38, h), StringAlignment.Center, StringAlignment.Center);
            // Middle region between the two 38-unit buttons shows the value followed by Suffix.
            Gfx.Text(g, value + Suffix, Theme.Font(10f, true), color, new RectangleF(38, 0, w - 76, h), StringAlignment.Center, StringAlignment.Center);
        }
    }

    /// <summary>Tile containing the logo.</summary>
    internal sealed class LogoBox : Surface
    {
        public bool Tile = true;
        public LogoBox() { Size = new Size(48, 48); }
        /// <summary>
        /// The whole LW by LH area is handed to LogoPainter.Draw along with the Tile flag.
        /// </summary>
        protected override void Paint96(Graphics g) { LogoPainter.Draw(g, new RectangleF(0, 0, LW, LH), Tile); }
    }

    internal static class Build
    {
        /// <summary>
        /// Creates a Txt, sets its text and style, positions it, adds it to parent and returns it
        /// so the caller can update it later.
        /// </summary>
        public static Txt Label(Control parent, string text, float pt, bool bold, Color color, int x, int y, int w, int h)
        {
            var t = new Txt();
            t.Set(text, pt, bold, color);
            t.SetBounds(x, y, w, h);
            parent.Controls.Add(t);
            return t;
        }
    }

    /// <summary>Remote screen panel with mouse forwarding in control mode.</summary>
    internal sealed class ViewCanvas : Surface
    {
        /// <summary>
        /// Frame to display; Paint96 reads it under BackLock. Dest is computed from RemoteW and
        /// RemoteH rather than from Back's own size, and the whole bitmap is stretched into that
        /// rectangle.
        /// </summary>
        public Bitmap Back;
        public int RemoteW, RemoteH;
        public readonly object BackLock = new object();
        /// <summary>
        /// Mouse forwarding happens only while Control is true.
        /// </summary>
        public bool Control;
        /// <summary>
        /// Callbacks receive remote-screen coordinates, a button index (0 left, 1 right, 2 middle)
        /// with a pressed flag, and the raw wheel delta.
        /// </summary>
        public Action<int, int> MouseMoved;
        public Action<int, bool> ButtonChanged;
        public Action<int> Wheel;
        /// <summary>
        /// A negative coordinate hides the drawn cursor overlay.
        /// </summary>
        public int CursorX = -1, CursorY = -1;
        public string Message = "Waiting for the screen…";

        public ViewCanvas()
        {
            BackColor = Color.Black;
        }

        /// <summary>
        /// Letterbox fit using the smaller of the two axis ratios, centered. With LW 800, LH 600
        /// and a 1920×1080 remote, scale = 0.4167 and the result is 800×450 at y = 75. If the
        /// remote size is unknown, the result is Empty with scale 1.
        /// </summary>
        public RectangleF Dest(out float scale)
        {
            scale = 1f;
            if (RemoteW <= 0 || RemoteH <= 0) return RectangleF.Empty;
            float sx = LW / (float)RemoteW, sy = LH / (float)RemoteH;
            scale = Math.Min(sx, sy);
            float w = RemoteW * scale, h = RemoteH * scale;
            return new RectangleF((LW - w) / 2f, (LH - h) / 2f, w, h);
        }

        /// <summary>
        /// Reverses Dest and clamps to 0..W−1 and 0..H−1, so points in the letterbox bars map to
        /// the nearest edge. In the example above, (400, 300) maps to (960, 540).
        /// </summary>
        bool ToRemote(MouseEventArgs e, out int x, out int y)
        {
            float scale;
            var dest = Dest(out scale);
            var p = P(e);
            x = y = 0;
            if (dest.IsEmpty || scale <= 0) return false;
            x = (int)((p.X - dest.X) / scale);
            y = (int)((p.Y - dest.Y) / scale);
            x = Math.Max(0, Math.Min(RemoteW - 1, x));
            y = Math.Max(0, Math.Min(RemoteH - 1, y));
            return true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int x, y;
            if (Control && MouseMoved != null && ToRemote(e, out x, out y)) MouseMoved(x, y);
            base.OnMouseMove(e);
        }

        static int ButtonIndex(MouseButtons b)
        {
            if (b == MouseButtons.Left) return 0;
            if (b == MouseButtons.Right) return 1;
            if (b == MouseButtons.Middle) return 2;
            return -1;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Focus is taken on press because WinForms sends wheel events to the focused control.
            Focus();
            int x, y, b = ButtonIndex(e.Button);
            // The pointer is moved to the press location before the press is sent, so the remote
            // click lands where the user clicked.
            if (Control && b >= 0 && ButtonChanged != null && ToRemote(e, out x, out y))
            {
                MouseMoved(x, y);
                ButtonChanged(b, true);
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            int b = ButtonIndex(e.Button);
            // The release is sent without a position or the Dest check, so a press is still
            // released if the mapping has meanwhile become empty.
            if (Control && b >= 0 && ButtonChanged != null) ButtonChanged(b, false);
            base.OnMouseUp(e);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if (Control && Wheel != null) Wheel(e.Delta);
            base.OnMouseWheel(e);
        }

        protected override void Paint96(Graphics g)
        {
            g.Clear(Color.FromArgb(8, 10, 20));
            // The bitmap is drawn while BackLock is held. With no frame, only Message is shown,
            // and the early return also skips the cursor overlay.
            lock (BackLock)
            {
                if (Back == null)
                {
                    Gfx.Text(g, Message, Theme.Font(11f, false), Theme.Muted, new RectangleF(0, 0, LW, LH),
                        StringAlignment.Center, StringAlignment.Center);
                    return;
                }
                float scale;
                var dest = Dest(out scale);
                // Downscaling uses bilinear smoothing; 1:1 or larger uses nearest-neighbor so
                // remote pixels stay sharp. Half pixel offset aligns pixel centers when scaling.
                g.InterpolationMode = scale < 1f ? InterpolationMode.HighQualityBilinear : InterpolationMode.NearestNeighbor;
                g.PixelOffsetMode = PixelOffsetMode.Half;
                g.DrawImage(Back, dest, new RectangleF(0, 0, Back.Width, Back.Height), GraphicsUnit.Pixel);
            }
            if (CursorX >= 0 && CursorY >= 0)
            {
                float scale;
                var dest = Dest(out scale);
                // Cursor size is 15 × min(1, scale + 0.4) with a floor of 9: scale 0.4167 gives
                // about 12.25, any scale of 0.6 or more gives 15, and 0.1 is raised to 9.
                float s = Math.Max(9f, 15f * Math.Min(1f, scale + 0.4f));
                // The remote cursor position is mapped through the same scale and offset as the
                // frame.
                float x = dest.X + CursorX * scale, y = dest.Y + CursorY * scale;
                // Seven-point arrow outline measured from the tip at (x, y), sized by s.
                var pts = new PointF[]
                {
                    new PointF(x, y),
                    new PointF(x, y + s),
                    new PointF(x + s * 0.26f, y + s * 0.77f),
                    new PointF(x + s * 0.45f, y + s * 1.18f),
                    new PointF(x + s * 0.61f, y + s * 1.10f),
                    new PointF(x + s * 0.43f, y + s * 0.71f),
                    new PointF(x + s * 0.78f, y + s * 0.71f)
                };
                // Anti-aliased white fill with a thin black outline keeps the arrow visible on
                // both light and dark content.
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var b = new SolidBrush(Color.White)) g.FillPolygon(b, pts);
                using (var p = new Pen(Color.Black, 1.2f)) g.DrawPolygon(p, pts);
            }
        }
    }
}
