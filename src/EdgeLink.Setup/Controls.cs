/*
 * Owner-drawn WinForms controls that paint rounded, themed shapes using colors from Theme and
 * helpers from Gfx, plus one builder for labels. The Surface-derived controls do all their drawing
 * in an overridden Paint96. They call Invalidate on mouse, enabled and text changes, so each
 * repaint reflects the current hover, pressed and selected state. Card and Field derive from Panel
 * instead: each clears to its parent's back color, scales by Dpi.K and draws one rounded rectangle
 * in OnPaint. Toggle and Stepper raise their change events only from property setters, while
 * SetSilently stores a value without raising them. Field hosts a borderless TextBox and keeps its
 * font, position and cue banner in step with the panel.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace EdgeLink {
  // ------------------------- owner-drawn controls -------------------------

  sealed class Btn : Surface {
    /// <summary>
    /// Leaving the control clears both flags, so a press dragged off the button does not stay drawn
    /// as pressed.
    /// </summary>
    bool hover, down;
    /// <summary>
    /// Paint96 switches on this: Primary gets a gradient, Danger a fixed red, Ghost only a hover
    /// tint, and any other kind gets the card fill plus a border.
    /// </summary>
    public BtnKind Kind = BtnKind.Secondary;
    public string Glyph = "";
    public float Pt = 10f;
    public Btn() { Cursor = Cursors.Hand; Size = new Size(120, 40); }
    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; down = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { down = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
    protected override void Paint96(Graphics g) {
      int w = LW, h = LH;
      // The rectangle is inset by half a unit so the 1-unit outline lands on pixel centers and is
      // not cut off at the right and bottom edges.
      RectangleF r = new RectangleF(0.5f, 0.5f, w - 1.5f, h - 1.5f);
      // The radius is capped at 11 but never exceeds half the height; with h = 16 it becomes 8,
      // which turns the ends into semicircles.
      float rad = Math.Min(11f, h / 2f);
      int alpha = Enabled ? 255 : 110;
      switch (Kind) {
        case BtnKind.Primary:
          using (LinearGradientBrush lg = new LinearGradientBrush(r,
            Color.FromArgb(alpha, Theme.Accent), Color.FromArgb(alpha, Theme.Accent2), 0f))
            Gfx.FillRound(g, lg, r, rad);
          break;
        case BtnKind.Danger:
          using (SolidBrush b = new SolidBrush(Color.FromArgb(alpha, Color.FromArgb(185, 50, 60))))
            Gfx.FillRound(g, b, r, rad);
          break;
        case BtnKind.Ghost:
          // A Ghost button draws no fill until hovered, and its hover tint has a fixed alpha of 60
          // whether or not the button is enabled.
          if (hover) using (SolidBrush b = new SolidBrush(Color.FromArgb(60, Theme.Card2)))
            Gfx.FillRound(g, b, r, rad);
          break;
        default:
          using (SolidBrush b = new SolidBrush(Color.FromArgb(alpha, Theme.Card2)))
            Gfx.FillRound(g, b, r, rad);
          using (Pen p = new Pen(Color.FromArgb(alpha, Theme.Border)))
            Gfx.DrawRound(g, p, r, rad);
          break;
      }
      // The white hover wash has alpha 28, dropping to 0 while pressed, so a pressed button shows
      // only the dark overlay below. Ghost is excluded because its case above already paints
      // hover.
      if (Enabled && hover && Kind != BtnKind.Ghost)
        using (SolidBrush b = new SolidBrush(Color.FromArgb(down ? 0 : 28, 255, 255, 255)))
          Gfx.FillRound(g, b, r, rad);
      if (Enabled && down)
        using (SolidBrush b = new SolidBrush(Color.FromArgb(40, 0, 0, 0)))
          Gfx.FillRound(g, b, r, rad);
      // Ghost text uses Muted and Primary or Danger text uses white; Secondary is overridden to
      // Theme.Text on the next line. Disabled text drops to alpha 130.
      Color fg = Color.FromArgb(Enabled ? 255 : 130,
        Kind == BtnKind.Ghost ? Theme.Muted : Color.White);
      if (Kind == BtnKind.Secondary) fg = Color.FromArgb(Enabled ? 255 : 130, Theme.Text);
      Font fnt = Theme.Font(Pt, true);
      // The icon and text are centered as one group: a 22-unit icon cell plus a 2-unit gap puts
      // the text 24 units after x0. With w = 120 and text 60 wide, total is 84 and x0 is 18.
      if (Glyph.Length > 0) {
        SizeF sz = g.MeasureString(Text, fnt);
        float total = 24f + sz.Width;
        float x0 = (w - total) / 2f;
        Gfx.Text(g, Glyph, Theme.Icons(Pt + 1f), fg, new RectangleF(x0, 0, 22f, h),
          StringAlignment.Center, StringAlignment.Center);
        // The text rectangle is 8 units wider than the measured width, which gives the draw call
        // some slack.
        Gfx.Text(g, Text, fnt, fg, new RectangleF(x0 + 24f, 0, sz.Width + 8f, h),
          StringAlignment.Near, StringAlignment.Center);
      } else {
        Gfx.Text(g, Text, fnt, fg, new RectangleF(0, 0, w, h),
          StringAlignment.Center, StringAlignment.Center);
      }
    }
  }

  sealed class Toggle : Surface {
    bool on;
    public event EventHandler CheckedChanged;
    public Toggle() { Size = new Size(46, 26); Cursor = Cursors.Hand; }
    public bool Checked {
      get { return on; }
      set {
        // CheckedChanged fires only when the value actually changes, so assigning the current
        // value does nothing.
        if (on != value) { on = value; Invalidate(); if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty); }
      }
    }
    /// <summary>
    /// This assigns and repaints without raising CheckedChanged, so code can sync the toggle
    /// without triggering its own handlers.
    /// </summary>
    public void SetSilently(bool v) { on = v; Invalidate(); }
    /// <summary>
    /// A click flips the state only when enabled, but base.OnClick runs either way.
    /// </summary>
    protected override void OnClick(EventArgs e) { if (Enabled) Checked = !Checked; base.OnClick(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
    protected override void Paint96(Graphics g) {
      RectangleF r = new RectangleF(1f, 1f, LW - 3f, LH - 3f);
      int alpha = Enabled ? 255 : 110;
      if (on) {
        using (LinearGradientBrush lg = new LinearGradientBrush(r,
          Color.FromArgb(alpha, Theme.Accent), Color.FromArgb(alpha, Theme.Accent2), 0f))
          Gfx.FillRound(g, lg, r, r.Height / 2f);
      } else {
        using (SolidBrush b = new SolidBrush(Color.FromArgb(alpha, Theme.Card2)))
          Gfx.FillRound(g, b, r, r.Height / 2f);
        using (Pen p = new Pen(Color.FromArgb(alpha, Theme.Border)))
          Gfx.DrawRound(g, p, r, r.Height / 2f);
      }
      // The knob is a circle 6 units smaller than the track height and sits 3 units inside either
      // end. A 23-high track gives a 17-unit knob at the left when off and at the right when on.
      float d = r.Height - 6f;
      float x = on ? r.Right - d - 3f : r.X + 3f;
      using (SolidBrush b = new SolidBrush(Color.FromArgb(alpha, Color.White)))
        g.FillEllipse(b, x, r.Y + 3f, d, d);
    }
  }

  sealed class Card : Panel {
    public Card() {
      SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
        | ControlStyles.OptimizedDoubleBuffer, true);
      BackColor = Theme.Card;
    }
    protected override void OnPaintBackground(PaintEventArgs e) { /* painted in OnPaint */ }
    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      // Clearing to the parent's back color fills the corners outside the rounded shape; Theme.Bg
      // is used when there is no parent.
      g.Clear(Parent != null ? Parent.BackColor : Theme.Bg);
      // After this scale, Width / Dpi.K converts the pixel size into the drawing units used for
      // the rectangle.
      g.ScaleTransform(Dpi.K, Dpi.K);
      Gfx.Quality(g);
      RectangleF r = new RectangleF(0.5f, 0.5f, Width / Dpi.K - 1.5f, Height / Dpi.K - 1.5f);
      using (SolidBrush b = new SolidBrush(Theme.Card)) Gfx.FillRound(g, b, r, 14f);
      using (Pen p = new Pen(Theme.Border)) Gfx.DrawRound(g, p, r, 14f);
    }
  }

  sealed class Field : Panel {
    /// <summary>
    /// Exposed so callers read and write the text and attach handlers directly on the inner
    /// TextBox.
    /// </summary>
    public readonly TextBox Box = new TextBox();
    bool focused;
    bool mono;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
    string placeholder = "";
    public string Placeholder {
      get { return placeholder; }
      set { placeholder = value ?? ""; ApplyCue(); }
    }
    void ApplyCue() {
      // EM_SETCUEBANNER needs a native handle. A wParam of 1 keeps the cue visible while the box
      // has focus, and an empty placeholder is sent as-is.
      if (Box.IsHandleCreated) SendMessage(Box.Handle, 0x1501 /* EM_SETCUEBANNER */, (IntPtr)1, placeholder);
    }

    public Field() {
      // Re-applies the placeholder whenever the TextBox handle is created, covering a placeholder
      // set before the handle existed.
      Box.HandleCreated += delegate { ApplyCue(); };
      SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
        | ControlStyles.OptimizedDoubleBuffer, true);
      BackColor = Theme.Card2;
      Height = 38;
      Box.BorderStyle = BorderStyle.None;
      Box.BackColor = Theme.Card2;
      Box.ForeColor = Theme.Text;
      // The focused flag drives the accent-colored, thicker border in OnPaint.
      Box.GotFocus += delegate { focused = true; Invalidate(); };
      Box.LostFocus += delegate { focused = false; Invalidate(); };
      Box.TextChanged += delegate { Invalidate(); };
      Controls.Add(Box);
      ApplyFont();
    }
    public bool Mono {
      get { return mono; }
      // Switching font family and size changes the box's preferred height, so it is re-laid out to
      // stay centered.
      set { mono = value; ApplyFont(); LayoutBox(); }
    }
    void ApplyFont() {
      // Converts points to pixels (×96/72), then scales by Dpi.K. At K = 1, 10 pt gives about 13.3
      // px; at K = 1.5 it gives 20 px.
      float size = (mono ? 11f : 10f) * 96f / 72f * Dpi.K;
      Box.Font = new Font(mono ? "Consolas" : "Segoe UI", size, GraphicsUnit.Pixel);
    }
    protected override void OnPaintBackground(PaintEventArgs e) { /* painted in OnPaint */ }
    protected override void OnResize(EventArgs eventargs) { base.OnResize(eventargs); LayoutBox(); }
    /// <summary>
    /// Pads the box 12 scaled units on each side, keeps its width at 10 or more, and centers it
    /// vertically with a top of at least 1. For example, Height 38 and PreferredHeight 20 give Top
    /// 9.
    /// </summary>
    void LayoutBox() {
      int px = Dpi.S(12);
      Box.Width = Math.Max(10, Width - 2 * px);
      Box.Left = px;
      Box.Top = Math.Max(1, (Height - Box.PreferredHeight) / 2);
    }
    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      g.Clear(Parent != null ? Parent.BackColor : Theme.Bg);
      g.ScaleTransform(Dpi.K, Dpi.K);
      Gfx.Quality(g);
      float w = Width / Dpi.K, h = Height / Dpi.K;
      RectangleF r = new RectangleF(0.5f, 0.5f, w - 1.5f, h - 1.5f);
      using (SolidBrush b = new SolidBrush(Theme.Card2)) Gfx.FillRound(g, b, r, 10f);
      using (Pen p = new Pen(focused ? Theme.Accent : Theme.Border, focused ? 1.6f : 1f))
        Gfx.DrawRound(g, p, r, 10f);
    }
  }

  sealed class NavItem : Surface {
    bool hover;
    /// <summary>
    /// Selected is a plain field, so a change shows only when the control is next invalidated.
    /// </summary>
    public bool Selected;
    public string Glyph = "";
    public NavItem() { Cursor = Cursors.Hand; Size = new Size(200, 44); }
    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
    protected override void Paint96(Graphics g) {
      int w = LW, h = LH;
      RectangleF r = new RectangleF(0, 0, w - 1, h - 1);
      // A selected item gets a solid Card2 fill, while a hovered but unselected one gets Card2 at
      // alpha 70.
      if (Selected || hover) {
        using (SolidBrush b = new SolidBrush(Selected ? Theme.Card2
            : Color.FromArgb(70, Theme.Card2)))
          Gfx.FillRound(g, b, r, 11f);
      }
      if (Selected) {
        // gradient accent bar
        using (LinearGradientBrush lg = new LinearGradientBrush(
            new RectangleF(0, 10, 4, h - 20), Theme.Accent, Theme.Accent2, 90f))
          Gfx.FillRound(g, lg, new RectangleF(0, 11, 4, h - 22), 2f);
      }
      Color fg = Selected ? Theme.Text : Theme.Muted;
      // The glyph sits in a 30-wide cell starting at 14 and switches to Accent2 when selected. The
      // label starts at 50, leaves 6 units on the right and turns bold when selected.
      Gfx.Text(g, Glyph, Theme.Icons(13f), Selected ? Theme.Accent2 : fg,
        new RectangleF(14f, 0, 30f, h), StringAlignment.Center, StringAlignment.Center);
      Gfx.Text(g, Text, Theme.Font(10.5f, Selected), fg, new RectangleF(50f, 0, w - 56f, h),
        StringAlignment.Near, StringAlignment.Center);
    }
  }

  sealed class Choice : Surface {
    bool hover;
    public bool Selected;
    public string Glyph = "";
    public string Title = "";
    public string Desc = "";
    public Choice() { Cursor = Cursors.Hand; }
    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
    protected override void Paint96(Graphics g) {
      int w = LW, h = LH;
      RectangleF r = new RectangleF(0.5f, 0.5f, w - 1.5f, h - 1.5f);
      // A selected choice keeps full-strength text even when disabled; only unselected disabled
      // choices fade to alpha 120.
      int alpha = (Enabled || Selected) ? 255 : 120;
      // The fill is a faint accent tint when selected, and Card2 on hover only if enabled;
      // otherwise it is Card.
      using (SolidBrush b = new SolidBrush(Selected
          ? Color.FromArgb(40, Theme.Accent)
          : ((hover && Enabled) ? Theme.Card2 : Theme.Card)))
        Gfx.FillRound(g, b, r, 12f);
      using (Pen p = new Pen(Selected ? Theme.Accent : Theme.Border, Selected ? 1.8f : 1f))
        Gfx.DrawRound(g, p, r, 12f);
      // icon chip
      RectangleF chip = new RectangleF(14f, (h - 40f) / 2f, 40f, 40f);
      using (LinearGradientBrush lg = new LinearGradientBrush(chip,
          Color.FromArgb(Selected ? 255 : 90, Theme.Accent), Color.FromArgb(Selected ? 255 : 90, Theme.Accent2), 45f))
        Gfx.FillRound(g, lg, chip, 11f);
      Gfx.Text(g, Glyph, Theme.Icons(16f), Color.White, chip, StringAlignment.Center, StringAlignment.Center);
      // Title and description share a column from x 66 that is w - 110 wide, which ends before the
      // radio circle drawn at w - 34.
      Gfx.Text(g, Title, Theme.Font(11f, true), Color.FromArgb(alpha, Theme.Text),
        new RectangleF(66f, 12f, w - 110f, 22f), StringAlignment.Near, StringAlignment.Center);
      Gfx.Text(g, Desc, Theme.Font(9f, false), Color.FromArgb(alpha, Theme.Muted),
        new RectangleF(66f, 34f, w - 110f, 20f), StringAlignment.Near, StringAlignment.Center);
      // radio
      RectangleF rr = new RectangleF(w - 34f, h / 2f - 9f, 18f, 18f);
      using (Pen p = new Pen(Selected ? Theme.Accent2 : Theme.Border, 1.8f)) g.DrawEllipse(p, rr);
      if (Selected) using (SolidBrush b = new SolidBrush(Theme.Accent2))
        g.FillEllipse(b, rr.X + 4.5f, rr.Y + 4.5f, 9f, 9f);
    }
  }

  sealed class Stepper : Surface {
    /// <summary>
    /// Defaults allow 0 to 100 in steps of 1. Clamping happens when Value or SetSilently is
    /// assigned, not when Min or Max change.
    /// </summary>
    int value, min, max = 100, step = 1;
    public string Suffix = "";
    public event EventHandler ValueChanged;
    public Stepper() { Size = new Size(150, 34); Cursor = Cursors.Hand; }
    public int Min { get { return min; } set { min = value; } }
    public int Max { get { return max; } set { max = value; } }
    public int Step { get { return step; } set { step = value; } }
    public int Value {
      get { return value; }
      set {
        // The value is clamped to the range: with 0 to 100, assigning 105 stores 100. At the limit
        // the value is unchanged, so pressing plus raises no event.
        int v = Math.Max(min, Math.Min(max, value));
        if (v != this.value) { this.value = v; Invalidate(); if (ValueChanged != null) ValueChanged(this, EventArgs.Empty); }
      }
    }
    /// <summary>
    /// Clamps like Value but stores and repaints without raising ValueChanged.
    /// </summary>
    public void SetSilently(int v) { value = Math.Max(min, Math.Min(max, v)); Invalidate(); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnMouseClick(MouseEventArgs e) {
      if (!Enabled) return;
      Point p = P(e);
      int w = LW;
      // The leftmost 38 units decrement and the rightmost 38 increment, while clicks in the middle
      // band change nothing. For w = 150, x < 38 steps down and x > 112 steps up.
      if (p.X < 38) Value = value - step;
      else if (p.X > w - 38) Value = value + step;
      base.OnMouseClick(e);
    }
    protected override void Paint96(Graphics g) {
      int w = LW, h = LH;
      RectangleF r = new RectangleF(0.5f, 0.5f, w - 1.5f, h - 1.5f);
      int alpha = Enabled ? 255 : 110;
      using (SolidBrush b = new SolidBrush(Color.FromArgb(alpha, Theme.Card2))) Gfx.FillRound(g, b, r, 10f);
      using (Pen p = new Pen(Color.FromArgb(alpha, Theme.Border))) Gfx.DrawRound(g, p, r, 10f);
      Color fg = Color.FromArgb(alpha, Theme.Text);
      Gfx.Text(g, Theme.GMinus, Theme.Icons(10f), fg, new RectangleF(0, 0, 38, h), StringAlignment.Center, StringAlignment.Center);
      Gfx.Text(g, Theme.GPlus, Theme.Icons(10f), fg, new RectangleF(w - 38, 0, 38, h), StringAlignment.Center, StringAlignment.Center);
      // The value and suffix are drawn in the middle band between the two 38-unit button zones.
      Gfx.Text(g, value + Suffix, Theme.Font(10f, true), fg, new RectangleF(38, 0, w - 76, h),
        StringAlignment.Center, StringAlignment.Center);
    }
  }

  sealed class LogoBox : Surface {
    /// <summary>
    /// Passed straight to LogoPainter.Draw on each paint.
    /// </summary>
    public bool Tile = true;
    public LogoBox() { Size = new Size(48, 48); }
    protected override void Paint96(Graphics g) {
      LogoPainter.Draw(g, new RectangleF(0, 0, LW, LH), Tile);
    }
  }

  // ------------------------- builder helpers -------------------------

  static class Build {
    /// <summary>
    /// Creates a Txt and applies the text, point size, weight and color. It then places the Txt at
    /// the given bounds as passed, adds it to the parent and returns it for further adjustment.
    /// </summary>
    public static Txt Label(Control parent, string text, float pt, bool bold, Color color, int x, int y, int w, int h) {
      Txt l = new Txt();
      l.Set(text, pt, bold, color);
      l.SetBounds(x, y, w, h);
      parent.Controls.Add(l);
      return l;
    }
  }
}
