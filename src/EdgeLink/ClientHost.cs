using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace EdgeLink
{
    // The client PC's side: finds the main PC, keeps the input and clipboard links
    // up, replays the input it is sent and, when asked, streams this screen.
    sealed class ClientHost : IDisposable
    {
        /// <summary>
        /// Tile edge in pixels. Frames are compared and sent in squares of this size, e.g. a
        /// 1920×1080 screen is 15×9 tiles, the bottom row 56 px high.
        /// </summary>
        const int Tile = 128;

        public event Action<bool, string> ConnectionChanged;
        public event Action<bool> ActiveChanged;
        public event Action<bool> ViewingChanged;

        readonly Config cfg;
        readonly Action<string> log;
        readonly ClipboardSync clip;
        readonly InputInjector injector = new InputInjector();
        Discovery finder;
        Thread thread;
        volatile bool running;
        volatile SecureChannel input, data, video;
        volatile string host;
        /// <summary>
        /// Bumped on every start and stop of screen viewing. A streaming thread keeps going only
        /// while the number it was given is still current, so a superseded one stops by itself.
        /// </summary>
        int viewGen;

        public ClientHost(Config cfg, Action<string> log, ClipboardSync clip)
        {
            this.cfg = cfg; this.log = log; this.clip = clip;
            // Clipboard sends go over the data channel only, read once so a concurrent reset can't
            // swap it mid-call; the list is empty while unconnected.
            clip.GetChannels = () => { var l = new List<SecureChannel>(); var d = data; if (d != null) l.Add(d); return l; };
        }

        public void Start()
        {
            running = true;
            // Discovery runs only when no address is set; a configured address always wins in
            // Loop.
            if (string.IsNullOrEmpty(cfg.ServerAddress)) finder = Discovery.StartListener();
            thread = new Thread(Loop) { IsBackground = true, Name = "EdgeLink client" };
            thread.Start();
            log(string.IsNullOrEmpty(cfg.ServerAddress) ? "Looking for the main PC on this network…" : "Connecting to " + cfg.ServerAddress + "…");
        }

        void Loop()
        {
            // The connect error is logged once per outage, not on every retry; a session that ends
            // without an exception re-arms it.
            bool told = false;
            while (running)
            {
                string h, name; int port;
                if (!string.IsNullOrEmpty(cfg.ServerAddress)) { h = name = cfg.ServerAddress.Trim(); port = cfg.Port; }
                else if (finder != null && finder.HasRecent) { h = finder.FoundHost; port = finder.FoundPort; name = finder.FoundName; }
                else { Thread.Sleep(300); continue; }
                // EndSession runs after every attempt, failed or not, so half-made channels are
                // closed and held input is released.
                try { Session(h, port, name); told = false; }
                catch (Exception ex) { if (running && !told) { told = true; log("Can't reach the main PC (" + h + "): " + ex.Message); } }
                finally { EndSession(); }
                // About 2 s between attempts, slept in 100 ms steps so that Dispose is noticed
                // quickly.
                for (int i = 0; i < 20 && running; i++) Thread.Sleep(100);
            }
        }

        static Socket Connect(string h, int port)
        {
            var c = new TcpClient();
            var ar = c.BeginConnect(h, port, null, null);
            // TcpClient has no connect timeout of its own; waiting on the handle caps an
            // unreachable host at 5 s.
            if (!ar.AsyncWaitHandle.WaitOne(5000)) { c.Close(); throw new TimeoutException("no answer on port " + port); }
            c.EndConnect(ar);
            return c.Client;
        }

        void Session(string h, int port, string name)
        {
            var ch = SecureChannel.Handshake(Connect(h, port), cfg.Passphrase, true, 5000);
            // Published as soon as the handshake succeeds, so ReportScreenSize and ResetLink can
            // reach it.
            input = ch; host = h;
            Rectangle scr = Screen.PrimaryScreen.Bounds;
            using (var ms = new MemoryStream())
            {
                // Hello carries the device name (empty when unset), the primary screen's width and
                // height, and the device id.
                using (var bw = new BinaryWriter(ms, Encoding.UTF8, true))
                { bw.Write(cfg.DeviceName ?? ""); bw.Write(scr.Width); bw.Write(scr.Height); bw.Write(cfg.DeviceId); }
                // Only ms.Length bytes are sent, since GetBuffer can return a longer array; the
                // writer was built to leave ms open for this.
                ch.Send(Msg.Hello, ms.GetBuffer(), 0, (int)ms.Length);
            }
            // The data channel is on the next port up; the main PC pairs it with this device by
            // the id in DataHello.
            var dch = SecureChannel.Handshake(Connect(h, port + 1), cfg.Passphrase, true, 5000);
            byte[] id = Wire.Str(cfg.DeviceId);
            dch.Send(Msg.DataHello, id, 0, id.Length);
            // Published only after DataHello, so clipboard sends never go out on an unpaired
            // channel.
            data = dch;
            new Thread(() =>
            {
                byte t; byte[] p;
                // Clipboard traffic has its own reader thread, so large file batches don't hold up
                // input; it ends quietly when the channel closes.
                try { while (dch.Receive(out t, out p)) clip.HandleMessage(t, p); } catch { }
            }) { IsBackground = true, Name = "EdgeLink clipboard" }.Start();

            log("Connected to " + name);
            Raise(ConnectionChanged, true, name);
            byte type; byte[] payload;
            while (ch.Receive(out type, out payload)) Handle(ch, type, payload);
        }

        void Handle(SecureChannel ch, byte type, byte[] p)
        {
            // Fields missing from a short payload read as 0 instead of throwing.
            int a = p.Length >= 4 ? Wire.GetInt(p, 0) : 0, b = p.Length >= 8 ? Wire.GetInt(p, 4) : 0, c = p.Length >= 12 ? Wire.GetInt(p, 8) : 0;
            switch (type)
            {
                case Msg.Ping: ch.Send(Msg.Pong, p, 0, p.Length); break;
                case Msg.Move: injector.Move(a, b); break;
                case Msg.Button: injector.Button(a, b != 0); break;
                case Msg.Wheel: injector.Wheel(a, b); break;
                case Msg.Key: injector.Key(a, b, c); break;
                case Msg.ReleaseAll: injector.ReleaseAll(); break;
                case Msg.Active: { var h = ActiveChanged; if (h != null) h(a != 0); break; }
                case Msg.ViewStart:
                    if (!cfg.AllowScreenView) { ch.Send(Msg.ViewDenied); log("The main PC asked to view this screen; screen viewing is off in Settings"); }
                    else StartVideo(Math.Max(10, Math.Min(100, a)), Math.Max(1, Math.Min(60, b)));
                    break;
                case Msg.ViewStop: StopVideo(); break;
            }
        }

        void EndSession()
        {
            // Events fire only when a session had got as far as a handshake; a failed connect
            // raises nothing.
            bool was = input != null;
            StopVideo();
            // Releases anything held down, so no key or button stays stuck when the link drops.
            injector.ReleaseAll();
            var i = input; input = null; if (i != null) i.Dispose();
            var d = data; data = null; if (d != null) d.Dispose();
            if (was)
            {
                var ac = ActiveChanged; if (ac != null) ac(false);
                if (running) log("Disconnected from the main PC - reconnecting");
                Raise(ConnectionChanged, false, "");
            }
        }

        /// <summary>
        /// Handler exceptions are swallowed so a UI fault can't end the connection loop.
        /// </summary>
        void Raise(Action<bool, string> h, bool on, string name) { if (h != null) { try { h(on, name); } catch { } } }

        // The screen size changed: tell the main PC.
        public void ReportScreenSize()
        {
            var ch = input;
            if (ch == null) return;
            Rectangle scr = Screen.PrimaryScreen.Bounds;
            byte[] b = new byte[8];
            Wire.PutInt(b, 0, scr.Width); Wire.PutInt(b, 4, scr.Height);
            try { ch.Send(Msg.ScreenInfo, b, 0, 8); } catch { }
        }

        // Drop the link; the loop connects again.
        public void ResetLink() { var i = input; if (i != null) i.Dispose(); }

        // ---- screen view ------------------------------------------------------

        void StartVideo(int quality, int fps)
        {
            StopVideo();
            // Taken after StopVideo, so the previous stream's number is already stale.
            int gen = Interlocked.Increment(ref viewGen);
            // host is captured now because the field changes with the next session.
            new Thread(() => Stream(gen, host, quality, fps)) { IsBackground = true, Name = "EdgeLink screen" }.Start();
        }

        void StopVideo()
        {
            Interlocked.Increment(ref viewGen);
            var v = video; video = null;
            if (v != null) v.Dispose();
        }

        void Stream(int gen, string h, int quality, int fps)
        {
            SecureChannel ch = null;
            try
            {
                ch = SecureChannel.Handshake(Connect(h, ServerHost.VideoPortFor(cfg.Port)), cfg.Passphrase, true, 5000);
                byte[] id = Wire.Str(cfg.DeviceId);
                ch.Send(Msg.VideoHello, id, 0, id.Length);
                // Viewing was stopped or restarted during the handshake: this thread gives up, and
                // finally closes its channel.
                if (gen != viewGen) return;
                video = ch;
                var vc = ViewingChanged; if (vc != null) vc(true);
                log("The main PC is viewing this screen");
                var codec = Array.Find(ImageCodecInfo.GetImageEncoders(), e => e.FormatID == ImageFormat.Jpeg.Guid);
                var ep = new EncoderParameters(1);
                ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality);
                int[] prev = null; int pw = 0, ph = 0;
                Point lastCur = new Point(-1, -1);
                byte[] b8 = new byte[8];
                while (running && gen == viewGen)
                {
                    int start = Environment.TickCount;
                    Rectangle scr = Screen.PrimaryScreen.Bounds;
                    using (var bmp = new Bitmap(scr.Width, scr.Height, PixelFormat.Format32bppRgb))
                    {
                        using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(scr.Location, Point.Empty, scr.Size);
                        int[] px = Pixels(bmp);
                        // First frame or a resolution change: the new size goes out and prev is
                        // cleared so every tile is sent.
                        if (prev == null || pw != scr.Width || ph != scr.Height)
                        {
                            Wire.PutInt(b8, 0, scr.Width); Wire.PutInt(b8, 4, scr.Height);
                            ch.Send(Msg.VideoInfo, b8, 0, 8);
                            prev = null; pw = scr.Width; ph = scr.Height;
                        }
                        for (int ty = 0; ty < ph; ty += Tile)
                            for (int tx = 0; tx < pw; tx += Tile)
                            {
                                var r = new Rectangle(tx, ty, Math.Min(Tile, pw - tx), Math.Min(Tile, ph - ty));
                                // Tiles identical to the previous frame are skipped.
                                if (prev != null && Same(prev, px, pw, r)) continue;
                                SendTile(ch, bmp, r, codec, ep);
                            }
                        prev = px;
                    }
                    Point cur = Cursor.Position;
                    if (cur != lastCur)
                    {
                        lastCur = cur;
                        // Cursor position is relative to the primary screen's top-left and is sent
                        // only when it moves.
                        Wire.PutInt(b8, 0, cur.X - scr.X); Wire.PutInt(b8, 4, cur.Y - scr.Y);
                        ch.Send(Msg.VideoCursor, b8, 0, 8);
                    }
                    // Frame pacing, e.g. at 20 fps a frame gets 50 ms; one that took 30 ms sleeps
                    // 20, a late one starts the next at once.
                    int left = 1000 / fps - (Environment.TickCount - start);
                    if (left > 0) Thread.Sleep(left);
                }
            }
            catch (Exception ex) { if (running && gen == viewGen) log("Screen view ended: " + ex.Message); }
            finally
            {
                if (ch != null) ch.Dispose();
                // Cleared only if it still holds this stream's channel; a newer stream may already
                // have set its own.
                if (ReferenceEquals(video, ch)) video = null;
                // ViewingChanged(false) only when a channel was actually made.
                var vc = ViewingChanged; if (vc != null && ch != null) vc(false);
            }
        }

        static void SendTile(SecureChannel ch, Bitmap bmp, Rectangle r, ImageCodecInfo codec, EncoderParameters ep)
        {
            // JPEG has no alpha, so the tile is cut out as 24-bit.
            using (var tile = bmp.Clone(r, PixelFormat.Format24bppRgb))
            using (var ms = new MemoryStream())
            {
                // Room for a 16-byte header written after encoding: x, y, width, height, then the
                // JPEG bytes.
                ms.Write(new byte[16], 0, 16);
                tile.Save(ms, codec, ep);
                byte[] b = ms.ToArray();
                Wire.PutInt(b, 0, r.X); Wire.PutInt(b, 4, r.Y); Wire.PutInt(b, 8, r.Width); Wire.PutInt(b, 12, r.Height);
                ch.Send(Msg.VideoRect, b, 0, b.Length);
            }
        }

        static int[] Pixels(Bitmap bmp)
        {
            var d = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
            try
            {
                // Copied row by row because Stride can include padding; the result is packed at
                // bmp.Width per row, which Same relies on.
                int[] px = new int[bmp.Width * bmp.Height];
                for (int y = 0; y < bmp.Height; y++)
                    System.Runtime.InteropServices.Marshal.Copy(d.Scan0 + y * d.Stride, px, y * bmp.Width, bmp.Width);
                return px;
            }
            finally { bmp.UnlockBits(d); }
        }

        /// <summary>
        /// stride is pixels per row of both arrays; a and b must be frames of the same size.
        /// </summary>
        static bool Same(int[] a, int[] b, int stride, Rectangle r)
        {
            for (int y = r.Top; y < r.Bottom; y++)
                for (int i = y * stride + r.Left, end = i + r.Width; i < end; i++)
                    if (a[i] != b[i]) return false;
            return true;
        }

        public void Dispose()
        {
            running = false;
            if (finder != null) finder.Dispose();
            StopVideo();
            ResetLink();
            // The data channel is closed directly too, so it doesn't depend on the loop reaching
            // EndSession.
            var d = data; if (d != null) d.Dispose();
            injector.ReleaseAll();
        }
    }
}
