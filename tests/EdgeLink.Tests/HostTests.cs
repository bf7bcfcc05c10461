using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace EdgeLink.Tests
{
    // A main PC (ServerHost.StartForTest) and real ClientHosts over loopback.
    public class HostTests : IDisposable
    {
        private const string Key = "ABCD-EFGH-JKMN-PQRS";
        private static int nextPort = 41000;
        private readonly string dir = Path.Combine(Path.GetTempPath(), "edgelink-host-" + Guid.NewGuid().ToString("N"));
        private readonly List<IDisposable> owned = new List<IDisposable>();
        private readonly List<string> log = new List<string>();
        /// <summary>
        /// The counter is static, so each test instance gets its own port, 20 past the previous
        /// one. Tests that run side by side never share a listener.
        /// </summary>
        private readonly int port = Interlocked.Add(ref nextPort, 20);
        private readonly Config serverCfg;
        private readonly ServerHost server;

        public HostTests()
        {
            Config.DirOverride = dir;
            serverCfg = new Config { Port = port, Passphrase = Key, DeviceName = "MAIN", SyncClipboard = false };
            server = new ServerHost(serverCfg, Log, new ClipboardSync(serverCfg, Log));
            server.StartForTest();
            owned.Add(server);
        }

        public void Dispose()
        {
            // Disposes newest first: each client before its ClipboardSync, and every client before
            // the server.
            owned.Reverse();
            foreach (var d in owned) d.Dispose();
            Config.DirOverride = null;
        }

        private void Log(string s) { lock (log) log.Add(s); }

        private ClientHost Client(string id, string key, Action<Config> setup = null, Action<ClipboardSync> got = null)
        {
            var cfg = new Config { Port = port, Passphrase = key, ServerAddress = "127.0.0.1", DeviceId = id, DeviceName = id.ToUpper() };
            if (setup != null) setup(cfg);
            var clip = new ClipboardSync(cfg, Log);
            if (got != null) got(clip);
            var c = new ClientHost(cfg, Log, clip);
            owned.Add(clip); owned.Add(c);
            c.Start();
            return c;
        }

        /// <summary>
        /// Polls every 50 ms and fails once the deadline passes (10 s by default).
        /// </summary>
        internal static void Until(Func<bool> ok, int ms = 10000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (!ok()) { Assert.True(DateTime.UtcNow < end, "timed out"); Thread.Sleep(50); }
        }

        /// <summary>
        /// Waits for the peer's Data as well as its entry before the test reads the peer.
        /// </summary>
        private Peer PeerOf(string id) { Until(() => server.Find(id) != null && server.Find(id).Data != null); return server.Find(id); }

        [Fact]
        public void ClientWithTheKeyConnectsAnswersPingsAndReportsItsScreen()
        {
            bool up = false;
            var c = Client("pc-1", Key);
            c.ConnectionChanged += (on, name) => up = on;
            // A different passphrase; it must never show up as a peer.
            Client("intruder", "WRONG-KEY-WRONG-KEY");
            Peer p = PeerOf("pc-1");
            Rectangle scr = Screen.PrimaryScreen.Bounds;
            Assert.Equal("PC-1", p.Name);
            Assert.Equal(scr.Width, p.W); Assert.Equal(scr.Height, p.H);
            Assert.True(serverCfg.TryGetCell("pc-1", out _, out _));
            Until(() => p.RttMs >= 0);
            Until(() => up);

            // Spoils the width so that a fresh report is what restores it.
            p.W = 1;
            c.ReportScreenSize();
            Until(() => p.W == scr.Width);

            // Gives the wrong-key client time to attempt its handshake before checking that it was
            // kept out.
            Thread.Sleep(1500);
            Assert.Null(server.Find("intruder"));
            Assert.Single(server.Peers());

            // A reset drops the link; the client comes back by itself.
            c.ResetLink();
            // A reconnect yields a new Peer object under the same id, so the test compares
            // references, not ids.
            Until(() => server.Find("pc-1") != null && !ReferenceEquals(server.Find("pc-1"), p));
        }

        [Fact]
        public void InputPostedToThePeerIsInjectedOnTheClient()
        {
            string path = Environment.GetEnvironmentVariable("WIN32_INPUT_LOG");
            Assert.False(string.IsNullOrEmpty(path), "build.sh sets WIN32_INPUT_LOG");
            File.WriteAllText(path, "");
            Client("pc-2", Key);
            Peer p = PeerOf("pc-2");
            p.Queue.Post(Msg.Move, 100, 200, 0);
            p.Queue.Post(Msg.Button, 1, 1, 0);
            p.Queue.Post(Msg.Wheel, 0, -120, 0);
            p.Queue.Post(Msg.Key, 0x25, 0x4B, 1);
            p.Queue.Post(Msg.ReleaseAll, 0, 0, 0);
            // Five posts give six lines because ReleaseAll produces two: the key up and the button
            // up.
            Until(() => File.ReadAllLines(path).Length >= 6);
            string[] lines = File.ReadAllLines(path);
            Assert.EndsWith("cursor 100 200", lines[0]);
            Assert.StartsWith("mouse 0 0 0 0x8 ", lines[1]);           // right button down
            Assert.StartsWith("mouse 0 0 -120 0x800 ", lines[2]);      // vertical wheel
            Assert.Equal("key 37 75 0x1", lines[3]);                     // extended left arrow down
            // ReleaseAll lets go of what is still held: the key, then the button.
            Assert.Equal("key 37 75 0x3", lines[4]);
            Assert.StartsWith("mouse 0 0 0 0x10 ", lines[5]);
        }

        [Fact]
        public void ScreenViewStreamsTheClientsScreenOrIsDenied()
        {
            Client("pc-3", Key);
            Client("pc-4", Key, cfg => cfg.AllowScreenView = false);
            Peer p = PeerOf("pc-3"), q = PeerOf("pc-4");
            var info = new List<byte[]>();
            var rects = new List<byte[]>();
            Peer denied = null;
            server.VideoMessage += (peer, type, payload) =>
            {
                if (type == Msg.VideoInfo) lock (info) info.Add(payload);
                if (type == Msg.VideoRect) lock (rects) rects.Add(payload);
            };
            server.ViewDenied += peer => denied = peer;

            // Something known on the client's screen: a red window.
            var red = new Thread(() =>
            {
                var f = new Form { BackColor = Color.Red, FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(0, 0, 300, 300) };
                // Closes the red window after 6 s so that red.Join at the end returns. It must
                // still be showing while the tiles are captured.
                f.Shown += (s, e) => new System.Windows.Forms.Timer { Interval = 6000, Enabled = true }.Tick += (s2, e2) => f.Close();
                Application.Run(f);
            });
            // WinForms windows need a single-threaded apartment.
            red.SetApartmentState(ApartmentState.STA);
            red.Start();
            // Lets the red window paint before capture starts.
            Thread.Sleep(1000);

            // The viewer, opened as the main window opens it, starts the view when shown.
            ViewerForm viewer = null;
            var ui = new Thread(() => { viewer = new ViewerForm(server, p); Application.Run(viewer); });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Rectangle scr = Screen.PrimaryScreen.Bounds;
            // Counts 128×128 tiles by area, not by the exact tile grid. For example, 1920×1080 =
            // 2,073,600 px needs 127 tiles (2,073,600 / 16,384 ≈ 126.6, rounded up).
            Until(() => { lock (rects) return rects.Count * 128 * 128 >= scr.Width * scr.Height; });
            // The VideoInfo payload holds the width at offset 0 and the height at offset 4.
            Assert.Equal(scr.Width, Wire.GetInt(info[0], 0));
            Assert.Equal(scr.Height, Wire.GetInt(info[0], 4));
            byte[] first;
            lock (rects) first = rects.First(r => Wire.GetInt(r, 0) == 0 && Wire.GetInt(r, 4) == 0);
            // A rect payload is a 16-byte header (x at 0, y at 4, width at 8) followed by the
            // image bytes.
            using (var img = new Bitmap(new MemoryStream(first, 16, first.Length - 16)))
            {
                Assert.Equal(Wire.GetInt(first, 8), img.Width);
                // (64,64) lies inside the 300×300 red window. The loose thresholds allow for
                // compression.
                Color c = img.GetPixel(64, 64);
                Assert.True(c.R > 200 && c.G < 60 && c.B < 60, "tile shows the red window: " + c);
            }
            // Its canvas keeps every tile, not only the last one drawn.
            var canvas = (ViewCanvas)typeof(ViewerForm).GetField("canvas", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(viewer);
            lock (canvas.BackLock)
            {
                // (200,200) falls in a different 128-px tile from (64,64), so both tiles must have
                // been kept.
                Color c = canvas.Back.GetPixel(64, 64), d = canvas.Back.GetPixel(200, 200);
                Assert.True(c.R > 200 && c.G < 60 && d.R > 200 && d.G < 60, "canvas shows the red window: " + c + " " + d);
            }
            Assert.NotNull(p.Video);
            // Close has to run on the viewer's own UI thread.
            viewer.Invoke(new Action(viewer.Close));
            ui.Join();
            red.Join();

            // pc-4 set AllowScreenView to false, so this request must end in ViewDenied with no
            // Video.
            server.StartView(q, 75, 10);
            Until(() => denied != null);
            Assert.Same(q, denied);
            Assert.Null(q.Video);
        }

        [Fact]
        public void CopiedFilesReachTheOtherClientThroughTheMainPCWithinTheLimit()
        {
            ClipboardSync a = null;
            // pc-5 allows 1 MB. big.bin below is 1,048,577 bytes, one byte over.
            Client("pc-5", Key, cfg => cfg.MaxFileMB = 1, clip => a = clip);
            Client("pc-6", Key);
            PeerOf("pc-5"); PeerOf("pc-6");
            string src = Path.Combine(dir, "copied");
            Directory.CreateDirectory(Path.Combine(src, "sub"));
            File.WriteAllText(Path.Combine(src, "sub", "note.txt"), "hello from pc-5");
            File.WriteAllText(Path.Combine(dir, "big.bin"), new string('x', 1024 * 1024 + 1));

            var list = new System.Collections.Specialized.StringCollection { src };
            OnSta(() => Clipboard.SetFileDropList(list));
            a.NotifyLocalChange();
            // pc-6 receives it into a folder of its own and puts that on the clipboard.
            string got = null;
            // Every client in the test shares this machine's clipboard. It reads src until pc-6
            // replaces it with its received folder.
            Until(() => { OnSta(() => { var l = Clipboard.GetFileDropList(); got = l.Count == 1 ? l[0] : null; }); return got != null && got != src; });
            Assert.StartsWith(ClipboardSync.ReceiveRoot, got);
            Assert.Equal("hello from pc-5", File.ReadAllText(Path.Combine(got, "sub", "note.txt")));

            list = new System.Collections.Specialized.StringCollection { Path.Combine(dir, "big.bin") };
            OnSta(() => Clipboard.SetFileDropList(list));
            a.NotifyLocalChange();
            Until(() => { lock (log) return log.Any(l => l.StartsWith("Files not sent")); });
        }

        [Fact]
        public void ArrivingTextAndImagesAreAppliedOnceAndNotEchoed()
        {
            var cfg = new Config();
            var sent = new List<byte>();
            var clip = new ClipboardSync(cfg, Log);
            // Counts each send attempt. With no channels, nothing actually leaves.
            clip.GetChannels = () => { lock (sent) sent.Add(1); return new List<SecureChannel>(); };
            clip.HandleMessage(Msg.ClipText, System.Text.Encoding.UTF8.GetBytes("from the main PC"));
            string text = null;
            OnSta(() => text = Clipboard.GetText());
            Assert.Equal("from the main PC", text);
            // This change came from applying the incoming text, so it must not be sent back. The
            // single send counted below is the real copy.
            clip.NotifyLocalChange();          // the change our own apply caused

            // After an image arrives, this PC's clipboard can be read and holds an image.
            var ms = new MemoryStream();
            using (var bmp = new Bitmap(8, 8)) bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            clip.HandleMessage(Msg.ClipImage, ms.ToArray());
            bool image = false;
            // An ArgumentException is treated as no image.
            OnSta(() => { try { image = Clipboard.ContainsImage(); } catch (ArgumentException) { } });
            Assert.True(image);

            OnSta(() => Clipboard.SetText("typed here"));
            clip.NotifyLocalChange();          // a real local copy
            Until(() => { lock (sent) return sent.Count == 1; });

            cfg.SyncClipboard = false;
            clip.HandleMessage(Msg.ClipText, System.Text.Encoding.UTF8.GetBytes("ignored"));
            OnSta(() => text = Clipboard.GetText());
            Assert.Equal("typed here", text);

            // A batch announced over the limit is skipped on arrival too.
            cfg.SyncClipboard = true; cfg.MaxFileMB = 1;
            // The FilesBegin payload is the 8-byte total size. 2 MB exceeds MaxFileMB = 1.
            clip.HandleMessage(Msg.FilesBegin, BitConverter.GetBytes(2L * 1024 * 1024));
            lock (log) Assert.Contains(log, l => l.StartsWith("Files skipped"));
        }

        /// <summary>
        /// Clipboard calls need an STA thread. Runs the action on a new one and blocks until it
        /// finishes.
        /// </summary>
        internal static void OnSta(Action a)
        {
            var t = new Thread(() => a());
            t.SetApartmentState(ApartmentState.STA);
            t.Start(); t.Join();
        }
    }
}
