/*
 * A window that shows a remote peer's screen, streamed through ServerHost, and can forward local
 * mouse and keyboard input to that peer. OnShown calls Restart, which asks the server to start a
 * view at the chosen JPEG quality and frame rate. Video events arrive on the network thread:
 * VideoInfo allocates the canvas back buffer, VideoRect decodes JPEG tiles into it under BackLock,
 * and VideoCursor moves the remote pointer. A dropped link is retried with growing delays, and a
 * denial shows a message instead. A 500 ms UI timer updates the statistics line, and closing
 * undoes every subscription and resource in turn.
 */
namespace EdgeLink;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

internal sealed class ViewerForm : Form
{
    /// <summary>
    /// These three arrays are read in parallel by the quality index. The default index 1 means
    /// "Balanced": JPEG quality 75 at 30 frames per second.
    /// </summary>
    private static readonly string[] QualityNames = { "Fast", "Balanced", "Sharp" };
    private static readonly int[] QualityJpeg = { 55, 75, 90 };
    private static readonly int[] QualityFps = { 60, 30, 20 };

    private readonly ServerHost server;
    private readonly Peer peer;
    private readonly ViewCanvas canvas;
    private readonly Panel bar;
    private readonly Txt title;
    private readonly Txt status;
    private readonly Btn btnControl;
    private readonly Btn btnQuality;
    private readonly Btn btnFull;
    private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
    /// <summary>
    /// Cycles 0→1→2→0 on each click of the quality button.
    /// </summary>
    private int quality = 1;
    /// <summary>
    /// closing makes late network callbacks and timers bail out. denied stops reconnect attempts
    /// and keeps the status line from overwriting the denial text.
    /// </summary>
    private bool full, closing, denied;
    private FormWindowState oldState;
    private FormBorderStyle oldBorder;
    private Rectangle oldBounds;
    /// <summary>
    /// A native cursor handle that must be released with DestroyCursor, which OnFormClosing does.
    /// </summary>
    private IntPtr blankCursor;
    /// <summary>
    /// frames and bytes only ever grow. The last* fields are snapshots taken at the previous
    /// statistics update, so each difference divided by the elapsed time gives a rate.
    /// </summary>
    private int frames;
    private int lastFrames;
    private long bytes;
    private long lastBytes;
    /// <summary>
    /// Environment.TickCount wraps around, but int subtraction in Tick still yields the elapsed
    /// milliseconds across the wrap.
    /// </summary>
    private int statTick = Environment.TickCount;
    private int lastRect;
    /// <summary>
    /// Counts consecutive drops. Any tile that arrives resets it to zero.
    /// </summary>
    private int retries;

    public ViewerForm(ServerHost server, Peer peer)
    {
        this.server = server;
        this.peer = peer;
        Text = "Screen view - " + peer.Name;
        AutoScaleMode = AutoScaleMode.None;
        BackColor = Theme.Bg;
        KeyPreview = true;
        StartPosition = FormStartPosition.CenterScreen;
        DoubleBuffered = true;
        try { Icon = LogoPainter.ToIcon(32); } catch { }
        canvas = new ViewCanvas();

        bar = new Panel();
        bar.BackColor = Theme.Sidebar;
        bar.Dock = DockStyle.Top;
        bar.Height = Dpi.S(52);
        title = Build.Label(bar, peer.Name, 11f, true, Theme.Text, 16, 6, 360, 22);
        status = Build.Label(bar, "Connecting…", 8.5f, false, Theme.Muted, 16, 28, 460, 18);
        btnFull = new Btn(); btnFull.Text = "Full screen"; btnFull.Pt = 9f; btnFull.SetBounds(0, 8, 110, 36);
        btnQuality = new Btn(); btnQuality.Text = "Balanced"; btnQuality.Pt = 9f; btnQuality.SetBounds(0, 8, 104, 36);
        btnControl = new Btn(); btnControl.Text = "Control"; btnControl.Glyph = Theme.GKeyboard; btnControl.Pt = 9f; btnControl.SetBounds(0, 8, 112, 36);
        bar.Controls.Add(btnFull);
        bar.Controls.Add(btnQuality);
        bar.Controls.Add(btnControl);
        btnFull.Click += (s, e) => ToggleFull();
        // Picks the next preset and restarts the view, so the new JPEG quality and frame rate take
        // effect.
        btnQuality.Click += (s, e) => { quality = (quality + 1) % 3; btnQuality.Text = QualityNames[quality]; Restart(); };
        btnControl.Click += (s, e) => SetControl(!canvas.Control);
        Dpi.ScaleTree(bar);

        canvas.Dock = DockStyle.Fill;
        // Canvas input is forwarded as queued messages: a button press is sent as B=1 and a
        // release as B=0, and wheel delta travels in B.
        canvas.MouseMoved = (x, y) => peer.Queue.Post(Msg.Move, x, y, 0);
        canvas.ButtonChanged = (b, down) => peer.Queue.Post(Msg.Button, b, down ? 1 : 0, 0);
        canvas.Wheel = d => peer.Queue.Post(Msg.Wheel, 0, d, 0);
        Controls.Add(canvas);
        Controls.Add(bar);
        ClientSize = new Size(Dpi.S(1120), Dpi.S(700));
        PlaceButtons();
        Resize += (s, e) => PlaceButtons();

        // A 32×32 monochrome cursor needs 128 bytes per mask. An AND mask of all ones with an XOR
        // mask of all zeros leaves the screen unchanged, giving an invisible pointer for use while
        // controlling.
        var b = new byte[128];
        for (var i = 0; i < b.Length; i++) b[i] = 0xFF;
        blankCursor = Native.CreateCursor(IntPtr.Zero, 0, 0, 32, 32, b, new byte[128]);

        // These handlers are shared by every viewer, which is why each one first checks that the
        // event is for this peer.
        server.VideoMessage += OnVideo;
        server.VideoClosed += OnClosed;
        server.ViewDenied += OnDenied;
        timer.Interval = 500;
        timer.Tick += (s, e) => Tick();
        timer.Start();
    }

    /// <summary>
    /// Shows a given bitmap with fixed sample statistics, not network data. The canvas takes
    /// ownership of the bitmap, which is later disposed on close or on the next VideoInfo.
    /// </summary>
    internal void Demo(Bitmap b)
    {
        lock (canvas.BackLock)
        {
            canvas.Back = b;
            canvas.RemoteW = b.Width;
            canvas.RemoteH = b.Height;
            canvas.CursorX = 640;
            canvas.CursorY = 360;
        }
        status.Text = b.Width + "×" + b.Height + "   ·   24 updates/s   ·   850 kbit/s   ·   ping 3 ms   ·   view only";
        canvas.Invalidate();
    }

    /// <summary>
    /// Lays the buttons out from right to left, starting 14 scaled pixels from the bar's right edge
    /// with 8-pixel gaps, so they stay right-aligned after every resize.
    /// </summary>
    private void PlaceButtons()
    {
        var x = bar.ClientSize.Width - Dpi.S(14);
        var gap = Dpi.S(8);
        btnFull.Left = x - btnFull.Width; x = btnFull.Left - gap;
        btnQuality.Left = x - btnQuality.Width; x = btnQuality.Left - gap;
        btnControl.Left = x - btnControl.Width;
    }

    /// <summary>
    /// The dark title bar can only be applied once a window handle exists.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Theme.DarkTitleBar(this); }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        Restart();
    }

    /// <summary>
    /// Clears denied so a fresh attempt can succeed or be refused again.
    /// </summary>
    private void Restart()
    {
        if (closing) return;
        denied = false;
        server.StartView(peer, QualityJpeg[quality], QualityFps[quality]);
    }

    // ---- incoming frames (network thread) ----------------------------------

    private void OnVideo(Peer p, byte type, byte[] payload)
    {
        if (!ReferenceEquals(p, peer) || closing) return;
        try
        {
            if (type == Msg.VideoInfo && payload.Length >= 8)     // [w][h] — new session / resized
            {
                var w = Wire.GetInt(payload, 0);
                var h = Wire.GetInt(payload, 4);
                // Sizes outside 16–16384 are ignored, and the existing buffer stays in place.
                if (w < 16 || h < 16 || w > 16384 || h > 16384) return;
                lock (canvas.BackLock)
                {
                    // The old bitmap is disposed and replaced inside the lock, so other code
                    // holding BackLock never sees a disposed buffer. The new one starts black
                    // until tiles fill it.
                    if (canvas.Back != null) canvas.Back.Dispose();
                    canvas.Back = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                    using (var g = Graphics.FromImage(canvas.Back)) g.Clear(Color.Black);
                    canvas.RemoteW = w; canvas.RemoteH = h;
                }
            }
            else if (type == Msg.VideoRect && payload.Length > 16)  // [x][y][w][h][jpeg]
            {
                var x = Wire.GetInt(payload, 0);
                var y = Wire.GetInt(payload, 4);
                // The 16-byte header is skipped, and the JPEG is decoded before taking the lock so
                // the lock is held only for the copy. The header's width and height are not read:
                // the clip uses the decoded image's own size.
                using (var ms = new MemoryStream(payload, 16, payload.Length - 16))
                using (var img = Image.FromStream(ms))
                {
                    lock (canvas.BackLock)
                    {
                        // A tile that arrives before any VideoInfo is dropped, and it doesn't
                        // count toward the statistics.
                        if (canvas.Back == null) return;
                        using (var g = Graphics.FromImage(canvas.Back))
                        {
                            // SourceCopy overwrites the pixels instead of blending them, and the
                            // clip keeps the draw inside the tile's rectangle.
                            g.CompositingMode = CompositingMode.SourceCopy;
                            g.SetClip(new Rectangle(x, y, img.Width, img.Height));
                            g.DrawImageUnscaled(img, x, y);
                        }
                    }
                }
                // Counters are written here and read by Tick on the UI thread.
                frames++;
                retries = 0;
                bytes += payload.Length;
                lastRect = Environment.TickCount;
                canvas.Invalidate();
            }
            else if (type == Msg.VideoCursor && payload.Length >= 8)
            {
                canvas.CursorX = Wire.GetInt(payload, 0);
                canvas.CursorY = Wire.GetInt(payload, 4);
                canvas.Invalidate();
            }
        }
        catch { }
    }

    /// <summary>
    /// Runs on the network thread and hands its work to the UI thread. There, closing, denied and
    /// peer.Video are checked again, because any of them may have changed before the queued call
    /// runs.
    /// </summary>
    private void OnClosed(Peer p)
    {
        if (!ReferenceEquals(p, peer) || closing || denied) return;
        try
        {
            BeginInvoke(new Action(() =>
            {
                if (closing || denied) return;
                if (peer.Video != null) return;
                retries++;
                if (retries > 5)
                {
                    canvas.Message = "The screen link keeps dropping.\nCheck that the Windows Firewall allows EdgeLink (TCP port " + ServerHost.VideoPortFor(server.Port) + " on this PC), then close and reopen this window.";
                    status.Text = "Screen link unavailable";
                    canvas.Invalidate();
                    return;
                }
                status.Text = "Reconnecting…";
                var t = new System.Windows.Forms.Timer();
                // The delay doubles from 700 ms and is capped at 6 s: 700, 1400, 2800 and 5600 ms,
                // then 6000 ms on the fifth retry. A sixth drop shows the firewall message
                // instead.
                t.Interval = Math.Min(6000, 700 << (retries - 1));
                // This one-shot timer disposes itself. It restarts only if the window is still
                // open, no video link has come back, and the server still knows the peer.
                t.Tick += (s, e) =>
                {
                    t.Stop();
                    t.Dispose();
                    if (!closing && peer.Video == null && server.Find(peer.Id) != null) Restart();
                };
                t.Start();
            }));
        }
        catch { }
    }

    /// <summary>
    /// Sets denied straight away on the calling thread, so OnClosed and Tick stop at once. Only the
    /// status text and repaint are sent to the UI thread.
    /// </summary>
    private void OnDenied(Peer p)
    {
        if (!ReferenceEquals(p, peer)) return;
        denied = true;
        canvas.Message = peer.Name + " doesn't allow screen viewing.\nOn that PC: EdgeLink → Settings → \"Allow screen viewing\".";
        try { BeginInvoke(new Action(() => { status.Text = "Not allowed on " + peer.Name; canvas.Invalidate(); })); } catch { }
    }

    // ---- status line -------------------------------------------------------

    private void Tick()
    {
        var now = Environment.TickCount;
        var elapsedMs = now - statTick;
        // Tick runs every 500 ms, so rates are recomputed about every other tick. For example, 48
        // frames and 212,500 bytes over 1000 ms give "48 updates/s" and 212500×8/1000 = 1700 kbit,
        // shown as "1.7 Mbit/s". A negative RttMs leaves the ping out.
        if (elapsedMs >= 1000)
        {
            var fps = (frames - lastFrames) * 1000.0 / elapsedMs;
            var kbit = (bytes - lastBytes) * 8.0 / elapsedMs;
            lastFrames = frames;
            lastBytes = bytes;
            statTick = now;
            if (!denied)
                status.Text = (canvas.RemoteW > 0 ? canvas.RemoteW + "×" + canvas.RemoteH + "   ·   " : "")
                    + fps.ToString("0") + " updates/s   ·   "
                    + (kbit >= 1000 ? (kbit / 1000).ToString("0.0") + " Mbit/s" : kbit.ToString("0") + " kbit/s")
                    + (peer.RttMs >= 0 ? "   ·   ping " + peer.RttMs + " ms" : "")
                    + (canvas.Control ? "   ·   CONTROLLING" : "   ·   view only");
        }
        if (full)   // reveal the bar when the mouse goes to the top edge
        {
            var pos = this.PointToClient(Cursor.Position);
            // There is a gap between showing the bar (within 6 px of the top) and hiding it (below
            // the bar's height plus 14 px), so the bar doesn't flicker near the edge.
            if (pos.Y < Dpi.S(6) && !bar.Visible) bar.Visible = true;
            else if (bar.Visible && pos.Y > bar.Height + Dpi.S(14)) bar.Visible = false;
        }
    }

    // ---- controls ----------------------------------------------------------

    private void SetControl(bool on)
    {
        canvas.Control = on;
        btnControl.Kind = on ? BtnKind.Primary : BtnKind.Secondary;
        btnControl.Text = on ? "Controlling" : "Control";
        btnControl.Invalidate();
        // The invisible cursor leaves only the remote pointer visible while controlling. If
        // CreateCursor failed, the default cursor is used.
        canvas.Cursor = (on && blankCursor != IntPtr.Zero) ? new System.Windows.Forms.Cursor(blankCursor) : System.Windows.Forms.Cursors.Default;
        // Leaving control mode releases any keys or buttons still held down on the remote.
        if (!on) peer.Queue.Post(Msg.ReleaseAll, 0, 0, 0);
    }

    private void ToggleFull()
    {
        if (!full)
        {
            // The border, state and bounds are saved so the exit branch can restore them. That
            // branch sets the state last, after the border and bounds.
            oldState = WindowState;
            oldBorder = FormBorderStyle;
            oldBounds = Bounds;
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Normal;
            Bounds = Screen.FromControl(this).Bounds;
            full = true;
            bar.Visible = false;
            btnFull.Text = "Exit full screen";
        }
        else
        {
            full = false;
            FormBorderStyle = oldBorder;
            Bounds = oldBounds;
            WindowState = oldState;
            bar.Visible = true;
            btnFull.Text = "Full screen";
        }
        btnFull.Invalidate();
        PlaceButtons();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // F11 always toggles full screen and is never forwarded.
        if (keyData == Keys.F11) { ToggleFull(); return true; }
        if (canvas.Control)
        {
            // Only the key code is sent, and modifier flags are stripped. Modifier keys reach the
            // remote as key events of their own. Key-ups are sent from OnKeyUp.
            var key = keyData & Keys.KeyCode;
            SendKey(key, false);
            return true;     // swallow so WinForms doesn't move focus around / beep
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private void SendKey(Keys code, bool up)
    {
        if (code == Keys.None) return;
        var vk = (int)code;
        // Bit 0 marks an extended key and bit 1 marks a key-up, so an extended key's release
        // carries flags 3.
        var flags = (InputInjector.IsExtendedVk(vk) ? 1 : 0) | (up ? 2 : 0);
        peer.Queue.Post(Msg.Key, vk, 0, flags);
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        // F11 is excluded here because its key-down was never forwarded either.
        if (canvas.Control && e.KeyCode != Keys.F11) { SendKey(e.KeyCode, true); e.Handled = true; return; }
        base.OnKeyUp(e);
    }

    protected override void OnDeactivate(EventArgs e)   // unstick the remote if focus leaves while controlling
    {
        if (canvas.Control) peer.Queue.Post(Msg.ReleaseAll, 0, 0, 0);
        base.OnDeactivate(e);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Set first so callbacks already in flight see it. The view is then stopped, and the
        // buffer is disposed under BackLock so no reader holds it mid-dispose.
        closing = true;
        timer.Stop();
        server.VideoMessage -= OnVideo;
        server.VideoClosed -= OnClosed;
        server.ViewDenied -= OnDenied;
        if (canvas.Control) peer.Queue.Post(Msg.ReleaseAll, 0, 0, 0);
        server.StopView(peer);
        lock (canvas.BackLock)
        {
            if (canvas.Back != null) { canvas.Back.Dispose(); canvas.Back = null; }
        }
        if (blankCursor != IntPtr.Zero) { Native.DestroyCursor(blankCursor); blankCursor = IntPtr.Zero; }
        base.OnFormClosing(e);
    }
}
