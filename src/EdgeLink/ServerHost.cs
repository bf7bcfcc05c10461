using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace EdgeLink
{
    sealed class ServerHost : IDisposable
    {
        // The viewer streams on its own port, offset from the input listener's
        // configured port - so the two always move together and no extra setting is
        // needed.
        public static int VideoPortFor(int port) { return port + 10; }
        public int Port { get { return cfg.Port; } }

        // ---- Screen view --------------------------------------------------
        // A TCP connection of its own.
        public event Action<Peer, byte, byte[]> VideoMessage;
        public event Action<Peer> VideoClosed;
        // The client explicitly said no to the viewer.
        public event Action<Peer> ViewDenied;

        /// <summary>
        /// Asks the client on the input channel (ViewStart) to open the viewer: quality in bytes 0-3,
        /// fps in bytes 4-7. A failed send is ignored; a refusal arrives later as ViewDenied and
        /// raises ViewDenied.
        /// </summary>
        public void StartView(Peer p, int quality, int fps)
        {
            byte[] req = new byte[8];
            Wire.PutInt(req, 0, quality); Wire.PutInt(req, 4, fps);
            try { p.Input.Send(Msg.ViewStart, req, 0, 8); } catch { }
        }
        /// <summary>
        /// Disposing the video channel makes its receive loop in Serve end, and that loop's finally
        /// raises VideoClosed.
        /// </summary>
        public void StopView(Peer p)
        {
            try { p.Input.Send(Msg.ViewStop); } catch { }
            SecureChannel v = p.Video;
            if (v != null) try { v.Dispose(); } catch { }
        }

        public InputRouter Router { get; private set; }
        public ClipboardSync Clipboard { get; private set; }

        public event Action PeersChanged;
        public bool Connected { get { lock (peerLock) return peers.Count > 0; } }
        public int PeerCount { get { lock (peerLock) return peers.Count; } }

        readonly object peerLock = new object();
        readonly Dictionary<string, Peer> peers = new Dictionary<string, Peer>();
        /// <summary>
        /// Starts 120 s in the past, so the first older-client message is logged at once. Later
        /// ones are logged at most once a minute.
        /// </summary>
        int lastOldLog = Environment.TickCount - 120000;

        public ServerHost(Config cfg, Action<string> log, ClipboardSync clip)
        {
            this.cfg = cfg; this.log = log;
            Clipboard = clip;
            // The channel list is copied under the lock. Data is read once per peer because
            // another thread can swap it.
            clip.GetChannels = () => { var l = new List<SecureChannel>(); lock (peerLock) foreach (Peer p in peers.Values) { var d = p.Data; if (d != null) l.Add(d); } return l; };
        }

        // ---- input sanitisation -------------------------------------------
        // The id must be a short safe token. Reject anything that isn't
        // [A-Za-z0-9._-]{1,64}.
        internal static bool SafeId(string id)
        {
            if (string.IsNullOrEmpty(id) || id.Length > 64) return false;
            foreach (char c in id)
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') ||
                      c == '-' || c == '_' || c == '.')) return false;
            return true;
        }

        // A PC announces a friendly name up front - carry it sanitized: no control
        // characters, no '|', at most 40 characters.
        internal static string CleanName(string name)
        {
            var sb = new System.Text.StringBuilder();
            // A null name is treated as empty and so becomes "PC".
            foreach (char c in name ?? "")
            {
                if (char.IsControl(c) || c == '|') continue;
                sb.Append(c);
                // The cap applies before trimming, so the result can be shorter than 40
                // characters.
                if (sb.Length >= 40) break;
            }
            string s = sb.ToString().Trim();
            return s.Length > 0 ? s : "PC";
        }
        public List<Peer> Peers() { lock (peerLock) return new List<Peer>(peers.Values); }

        // A PC appears here once it has *connected* - never before - and disappears
        // when it disconnects.
        public Peer Find(string id)
        {
            // A peer that has been killed but is still mapped counts as absent.
            Peer p; lock (peerLock) return peers.TryGetValue(id, out p) && p.Alive ? p : null;
        }

        // Called when the layout is edited locally: tell the router and everyone else.
        public void LayoutChanged()
        {
            if (Router != null) Router.RefreshNeighbors();
            Fire();
        }

        public void Start() { StartCore(true); }

        // ---- test / demo hooks --------------------------------------------
        internal void AddDemoPeer(string id, string name, int w, int h, int rtt)
        {
            // Demo peers have no channels and no sender thread, so nothing is ever sent to them.
            var p = new Peer { Id = id, Name = name, W = w, H = h, RttMs = rtt };
            lock (peerLock) peers[id] = p;
            cfg.EnsureSlot(id, name);
        }
        internal void StartForTest() { StartCore(false); }
        internal bool HasData { get { lock (peerLock) foreach (Peer p in peers.Values) if (p.Data != null) return true; return false; } }

        void StartCore(bool installHooks)
        {
            // Must be set before the accept threads start, or their loops exit at once.
            running = true;
            inputListener = new TcpListener(IPAddress.Any, cfg.Port);
            dataListener = new TcpListener(IPAddress.Any, cfg.Port + 1);
            inputListener.Start(); dataListener.Start();
            Router = new InputRouter(cfg, Find, Peers);
            if (installHooks) Router.Start(); else Router.TestMode = true;
            var t1 = new Thread(() => AcceptLoop(inputListener, 0)) { IsBackground = true, Name = "EdgeLink accept input" };
            var t2 = new Thread(() => AcceptLoop(dataListener, 1)) { IsBackground = true, Name = "EdgeLink accept data" };
            t1.Start(); t2.Start();
            // Own video port, its own listener. If it can't bind (something else
            // owns it) we run without the viewer rather than failing hard.
            try
            {
                videoListener = new TcpListener(IPAddress.Any, VideoPortFor(cfg.Port));
                videoListener.Start();
                new Thread(() => AcceptLoop(videoListener, 2)) { IsBackground = true, Name = "EdgeLink accept video" }.Start();
            }
            catch (Exception ex) { videoListener = null; log("Screen view unavailable (port " + VideoPortFor(cfg.Port) + " is busy): " + ex.Message); }
            beacon = Discovery.StartBeacon(cfg.DeviceName, cfg.Port);
            log("Ready - waiting for your other PCs (port " + cfg.Port + ")");
        }

        void AcceptLoop(TcpListener l, int kind)
        {
            while (running)
            {
                Socket s;
                // After Dispose stops the listener, Accept throws and the loop ends. Any other
                // failure retries after 100 ms instead of spinning.
                try { s = l.AcceptSocket(); } catch { if (!running) return; Thread.Sleep(100); continue; }
                new Thread(() =>
                {
                    try { Serve(s, kind); }
                    catch (OldClientException) { if (running && Environment.TickCount - lastOldLog > 60000) { lastOldLog = Environment.TickCount; log("A PC running an older EdgeLink tried to connect. Update EdgeLink on that PC (run the new EdgeLink-Setup.exe)."); } }
                    catch (Exception ex) { bool ended = kind == 2 && (ex is ObjectDisposedException || ex is IOException || ex is SocketException); if (running && !ended) log((kind == 0 ? "Input" : kind == 1 ? "Clipboard" : "Screen") + " link closed: " + ex.Message); }
                    finally { try { s.Close(); } catch { } }
                }) { IsBackground = true }.Start();
            }
        }

        void Serve(Socket s, int kind)
        {
            // Every connection must pass the passphrase handshake before its first message is
            // read.
            var ch = SecureChannel.Handshake(s, cfg.Passphrase, false, 5000);

            byte type; byte[] payload;
            // The first message is the hello that decides the channel's role. A connection that
            // closes before sending it is dropped quietly.
            if (!ch.Receive(out type, out payload)) return;

            if (kind == 2)
            {
                if (type != Msg.VideoHello) throw new InvalidDataException("no video hello");
                string id = Wire.ReadStr(payload);
                Peer p = null;
                // The viewer may connect a beat before the input channel does.
                for (int spin = 0; spin < 60 && p == null; spin++) { p = Find(id); if (p == null) Thread.Sleep(50); }
                if (p == null) throw new InvalidDataException("video channel without a client");
                // The new channel is installed before the old one is disposed. The old loop's
                // finally then sees it is no longer current, so it neither clears p.Video nor
                // raises VideoClosed.
                SecureChannel old = p.Video; p.Video = ch;
                if (old != null) old.Dispose();
                // Small send window.
                s.SendBufferSize = 8192;
                try { while (ch.Receive(out type, out payload)) { var vm = VideoMessage; if (vm != null) vm(p, type, payload); } }
                finally { bool current = ReferenceEquals(p.Video, ch); if (current) { p.Video = null; } ch.Dispose(); var vc = VideoClosed; if (current && vc != null) { try { vc(p); } catch { } } }
                return;
            }

            if (kind == 0)
            {
                if (type != Msg.Hello) throw new InvalidDataException("no hello");
                // An older client's hello may lack fields or id - report it as OLD
                // instead of crashing on it, and never let it persist.
                string name; int w, h; string id;
                try
                {
                    using (var br = new BinaryReader(new MemoryStream(payload), System.Text.Encoding.UTF8))
                    { name = br.ReadString(); w = br.ReadInt32(); h = br.ReadInt32(); id = br.ReadString(); }
                }
                catch (EndOfStreamException) { throw new OldClientException(); }
                if (string.IsNullOrEmpty(id)) throw new InvalidDataException("no device id");
                if (!SafeId(id)) throw new InvalidDataException("bad device id");
                name = CleanName(name);
                s.ReceiveTimeout = 15000; // a dead peer must not wedge the receive loop forever

                var p = new Peer { Id = id, Name = name, W = w, H = h, Input = ch };
                try { p.Address = ((IPEndPoint)s.RemoteEndPoint).Address.ToString(); } catch { }
                Peer old = null;
                // Replacing the entry under the lock means the old connection's later Drop finds a
                // different object and leaves the new peer mapped.
                lock (peerLock)
                {
                    if (peers.TryGetValue(id, out old)) peers.Remove(id);
                    peers[id] = p;
                }
                // The old peer is killed outside the lock. This closes its channels so its Serve
                // loop and sender thread end.
                if (old != null) { Kill(old); if (Router != null) Router.OnPeerGone(old); }

                // The config is written only when this id gets a new slot.
                bool added = cfg.EnsureSlot(id, name);
                if (added) cfg.Save();

                var sender = new Thread(() => SenderLoop(p)) { IsBackground = true, Priority = ThreadPriority.AboveNormal, Name = "EdgeLink sender " + name };
                sender.Start();
                log(name + " connected (" + w + "x" + h + ")");
                if (Router != null) Router.RefreshNeighbors();
                Fire();

                try
                {
                    while (ch.Receive(out type, out payload))
                    {
                        // ScreenInfo reports a new screen size. Payloads shorter than 8 bytes are
                        // ignored.
                        if (type == Msg.ScreenInfo && payload.Length >= 8) { p.W = Wire.GetInt(payload, 0); p.H = Wire.GetInt(payload, 4); Fire(); }
                        else if (type == Msg.ViewDenied) { var vd = ViewDenied; if (vd != null) { try { vd(p); } catch { } } }
                        else if (type == Msg.Pong && payload.Length >= 4)
                        { int rtt = Environment.TickCount - Wire.GetInt(payload, 0); if (rtt >= 0 && rtt < 60000) p.RttMs = rtt; }
                    }
                }
                finally { Drop(p); }
                return;
            }

            if (type != Msg.DataHello) throw new InvalidDataException("no data hello");
            string did = Wire.ReadStr(payload);
            Peer dp = null;
            // The data channel may also arrive before the input hello; it waits up to 3 s, the
            // same as video.
            for (int spin = 0; spin < 60 && dp == null; spin++) { dp = Find(did); if (dp == null) Thread.Sleep(50); }
            if (dp == null) throw new InvalidDataException("data channel without a client");
            SecureChannel oldData = dp.Data; dp.Data = ch;
            if (oldData != null) oldData.Dispose();

            try
            {
                while (ch.Receive(out type, out payload))
                {
                    // Each message is applied locally first, then forwarded to the other peers.
                    Clipboard.HandleMessage(type, payload);
                    Relay(dp, type, payload);
                }
            }
            finally { if (ReferenceEquals(dp.Data, ch)) dp.Data = null; ch.Dispose(); }
        }

        // Clipboard is shared with every PC; traffic from ClipText on is
        // relayed onward to the rest of the group so a copy on one PC can be pasted
        // on any of them.
        void Relay(Peer from, byte type, byte[] payload)
        {
            // Types below ClipText are handled here only and are never forwarded.
            if (type < Msg.ClipText) return;
            var list = Peers();
            foreach (Peer to in list)
            {
                if (ReferenceEquals(to, from)) continue;
                SecureChannel dc = to.Data;
                if (dc == null) continue;
                // A failing recipient is skipped so the others still receive the message.
                try { dc.Send(type, payload, 0, payload.Length); } catch { }
            }
        }

        // Close both sockets so both channels' blocked reads throw and Serve()'s finally
        // runs - otherwise the like-kind reconnect races two Serve() loops on one Peer's
        // streams and the first handler's finally kills the second link's sockets.
        void Kill(Peer p)
        {
            // Set first so Find and the sender loop stop using the peer before its channels close.
            p.Alive = false;
            try { if (p.Input != null) p.Input.Dispose(); } catch { }
            SecureChannel dc = p.Data;
            if (dc != null) try { dc.Dispose(); } catch { }
            SecureChannel vc = p.Video;
            if (vc != null) try { vc.Dispose(); } catch { }
        }

        // Forget every connected peer.
        public void ResetLinks()
        {
            // Iterates over a copy, because Drop removes entries from the dictionary.
            foreach (Peer p in Peers()) Drop(p);
        }

        void Drop(Peer p)
        {
            bool removed = false;
            // Removes the entry only if it is still this object. If a reconnect has replaced it,
            // the newer peer stays.
            lock (peerLock) { Peer cur; if (peers.TryGetValue(p.Id, out cur) && ReferenceEquals(cur, p)) { peers.Remove(p.Id); removed = true; } }
            Kill(p);
            // Channels are always closed, but the router, log and PeersChanged are told only once
            // per peer.
            if (!removed) return;
            if (Router != null) Router.OnPeerGone(p);
            log(p.Name + " disconnected");
            Fire();
        }

        /// <summary>
        /// Handler exceptions are swallowed so they cannot break the network thread that raised the
        /// event.
        /// </summary>
        void Fire() { var h = PeersChanged; if (h != null) { try { h(); } catch { } } }

        // One thread per client serializes all outbound input and owns the latency
        // probe.
        void SenderLoop(Peer p)
        {
            var items = new List<InMsg>(32);
            var dt = new byte[16];
            var pp = new byte[8];
            // Starts 2 s back so the first ping goes out on the first pass.
            int nextPing = Environment.TickCount - 2000;
            while (running && p.Alive)
            {
                // Waits at most 500 ms, so the ping timer and Alive are checked at least that
                // often even with no input.
                bool got = p.Queue.Take(items, 500);
                try
                {
                    if (got)
                        for (int i = 0; i < items.Count; i++) Wire.SendInput(p.Input, items[i], dt);
                    if (Environment.TickCount - nextPing >= 2000)
                    { nextPing = Environment.TickCount; Wire.PutInt(pp, 0, nextPing); p.Input.Send(Msg.Ping, pp, 0, 8); }
                }
                catch (Exception) { Drop(p); break; }
                items.Clear();
            }
        }

        public void Dispose()
        {
            running = false;
            try { if (Router != null) Router.Dispose(); } catch { }
            try { if (inputListener != null) inputListener.Stop(); } catch { }
            try { if (dataListener != null) dataListener.Stop(); } catch { }
            try { if (videoListener != null) videoListener.Stop(); } catch { }
            if (beacon != null) beacon.Dispose();
            List<Peer> copy = Peers();
            // The map is cleared before the kills. The Drop in each Serve finally then finds no
            // entry and neither logs nor fires.
            lock (peerLock) peers.Clear();
            foreach (Peer p in copy) Kill(p);
        }

        readonly Config cfg;
        readonly Action<string> log;
        TcpListener inputListener, dataListener, videoListener;
        Discovery beacon;
        volatile bool running;
    }
}
