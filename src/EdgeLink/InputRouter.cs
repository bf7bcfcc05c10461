using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace EdgeLink {
    // Captures this machine's keyboard/mouse with low-level hooks and, while the
    // side is "remote", consumes the real input and sends it to a peer instead.
    // Crossing a screen edge hands control to the neighbouring peer.
    internal sealed class InputRouter : IDisposable {
        // Raised whenever the active peer changes (null = back to local).
        public event Action<Peer> ActiveChanged;

        private readonly Config cfg;
        private readonly Func<string, Peer> findPeer;
        private readonly Func<List<Peer>> allPeers;
        /// <summary>
        /// The hook delegates live in fields so the garbage collector cannot reclaim them while
        /// Windows still holds pointers to them.
        /// </summary>
        private readonly Native.HookProc kbProc, msProc;
        private IntPtr kbHook = IntPtr.Zero, msHook = IntPtr.Zero;
        private Thread thread;
        private uint threadId;
        private readonly ManualResetEvent ready = new ManualResetEvent(false);
        /// <summary>
        /// A private message in the WM_APP range that asks the hook thread's loop to reinstall the
        /// hooks.
        /// </summary>
        private const uint WM_REHOOK = 0x8001;
        private readonly object gate = new object();

        // state
        private volatile bool remote;
        private volatile Peer active;
        /// <summary>
        /// Indexed by (int)Edge, so Edge values must run from 0 to 3.
        /// </summary>
        private readonly Peer[] mainNb = new Peer[4];
        private int vx, vy;     // simulated cursor in the active peer's resolution
        private int cw, ch;     // active peer resolution
        private int pinX, pinY; // where we park our own cursor while remote
        private int vsL, vsT, vsW, vsH;
        private readonly bool[] buttons = new bool[5];
        private readonly HashSet<int> keys = new HashSet<int>();
        /// <summary>
        /// The Environment.TickCount value before which edge switches are refused. Leave sets it.
        /// </summary>
        private int cooldownUntil;
        private int lastScreenRefresh;
        private bool hotkeyDown;
        private IntPtr hookModule = IntPtr.Zero;

        // When TestMode is set the physical cursor is left alone.
        internal bool TestMode;
        private void Park(int x, int y) { if (!TestMode) Native.SetCursorPos(x, y); }

        internal void ForceSwitchForTest(Peer p) {
            lock (gate) {
                RefreshScreen();
                // Lands in the centre of the peer. Math.Max stops a zero size from giving a
                // negative position.
                SwitchTo(p, Math.Max(1, p.W) / 2, Math.Max(1, p.H) / 2);
            }
        }

        // If the active peer has died, drop back to local. Returns true when it did.
        internal bool RecoverIfActivePeerDead() {
            // Read without the lock. OnPeerGone re-checks under the lock that p is still active,
            // so a switch made in between is not undone.
            var p = active;
            if (!remote || p == null || p.Alive) return false;
            OnPeerGone(p);
            return true;
        }

        public InputRouter(Config cfg, Func<string, Peer> findPeer, Func<List<Peer>> allPeers) {
            this.cfg = cfg; this.findPeer = findPeer; this.allPeers = allPeers;
            kbProc = KeyboardProc;
            msProc = MouseProc;
            RefreshNeighbors();
        }

        public void Start() {
            // Low-level hook callbacks run on the thread that installed them, and that thread must
            // pump messages, hence a dedicated thread. High priority helps callbacks return within
            // the system timeout.
            thread = new Thread(Run) { IsBackground = true, Name = "EdgeLink input hooks", Priority = ThreadPriority.Highest };
            thread.Start();
            // ready is set even when installation fails, so this waits at most 3 s and then checks
            // both handles.
            ready.WaitOne(3000);
            if (kbHook == IntPtr.Zero || msHook == IntPtr.Zero)
                throw new InvalidOperationException("Could not install the keyboard/mouse hooks.");
        }

        private void Run() {
            threadId = Native.GetCurrentThreadId();
            hookModule = Native.GetModuleHandle(null);
            kbHook = Native.SetWindowsHookEx(Native.WH_KEYBOARD_LL, kbProc, hookModule, 0);
            msHook = Native.SetWindowsHookEx(Native.WH_MOUSE_LL, msProc, hookModule, 0);
            ready.Set();
            if (kbHook == IntPtr.Zero || msHook == IntPtr.Zero) return;

            Native.MSG msg;
            // GetMessage returns 0 for WM_QUIT and -1 on error. Both end the loop.
            while (Native.GetMessage(out msg, IntPtr.Zero, 0, 0) > 0) {
                if (msg.message == WM_REHOOK) { Rehook(); continue; }
                Native.TranslateMessage(ref msg);
                Native.DispatchMessage(ref msg);
            }
            // Hooks are removed on the thread that owns them, after the loop stops.
            Native.UnhookWindowsHookEx(kbHook);
            Native.UnhookWindowsHookEx(msHook);
            kbHook = msHook = IntPtr.Zero;
        }

        // Windows silently removes low-level hooks that don't return within
        // LowLevelHooksTimeout; this re-installs them on the hook thread.
        // Safe to call from any thread.
        public void ReinstallHooks() {
            if (threadId != 0) Native.PostThreadMessage(threadId, WM_REHOOK, IntPtr.Zero, IntPtr.Zero);
        }

        private void Rehook() {
            // New hooks go in before the old ones come out, so input is never left unhooked in
            // between.
            var nk = Native.SetWindowsHookEx(Native.WH_KEYBOARD_LL, kbProc, hookModule, 0);
            var nm = Native.SetWindowsHookEx(Native.WH_MOUSE_LL, msProc, hookModule, 0);
            // If either install fails, the working pair is kept and any half-installed hook is
            // released.
            if (nk == IntPtr.Zero || nm == IntPtr.Zero) {
                if (nk != IntPtr.Zero) Native.UnhookWindowsHookEx(nk);
                if (nm != IntPtr.Zero) Native.UnhookWindowsHookEx(nm);
                return;
            }
            var ok = kbHook; kbHook = nk;
            var om = msHook; msHook = nm;
            Native.UnhookWindowsHookEx(ok);
            Native.UnhookWindowsHookEx(om);
        }

        public void Dispose() {
            // Control goes back first so the peer receives its button-release and leave messages
            // while the hooks are still running.
            ForceLocal();
            if (threadId != 0) Native.PostThreadMessage(threadId, Native.WM_QUIT, IntPtr.Zero, IntPtr.Zero);
            // The wait is bounded because the hook thread is a background thread.
            if (thread != null) thread.Join(1000);
        }

        // ----------------------------------------------------------------- state
        public bool IsRemote { get { return remote; } }
        public Peer ActivePeer { get { return active; } }

        private static int Dx(Edge e) { return e == Edge.Right ? 1 : (e == Edge.Left ? -1 : 0); }
        private static int Dy(Edge e) { return e == Edge.Down ? 1 : (e == Edge.Up ? -1 : 0); }

        private Peer PeerAtCell(int col, int row) {
            string id = cfg.WhoIsAt(col, row);
            return string.IsNullOrEmpty(id) ? null : findPeer(id);
        }

        public void RefreshNeighbors() {
            // Peers adjacent to the main machine's cell, one per edge.
            lock (gate) {
                for (int e = 0; e < 4; e++) {
                    // The neighbour cell is the main cell plus one step along the edge, e.g. Left
                    // from (2,1) is (1,1).
                    int col = cfg.MainCol + Dx((Edge)e), row = cfg.MainRow + Dy((Edge)e);
                    mainNb[e] = PeerAtCell(col, row);
                }
            }
        }

        private void RefreshScreen() {
            Native.VirtualScreen(out vsL, out vsT, out vsW, out vsH);
        }

        // Where the cursor should land on the far side when entering via `travel`,
        // given the ratio along the perpendicular axis.
        private static void EntryPos(Edge travel, int w, int h, double rx, double ry, out int x, out int y) {
            switch (travel) {
                // The ratio along the shared edge is kept. Example: entering rightwards at ry 0.5
                // into a 1920x1080 peer gives x 0, y (int)(0.5*1079) = 539.
                case Edge.Right: x = 0; y = (int)(ry * (h - 1)); break;
                case Edge.Left: x = w - 1; y = (int)(ry * (h - 1)); break;
                case Edge.Down: y = 0; x = (int)(rx * (w - 1)); break;
                default: y = h - 1; x = (int)(rx * (w - 1)); break;
            }
        }

        // ------------------------------------------------------------ transitions
        private void SwitchTo(Peer p, int sx, int sy) {
            // The previous peer gets its buttons released and a leave message before the new one
            // is entered, so nothing stays held there.
            if (active != null && active != p) {
                active.Queue.Post(Msg.ReleaseAll, 0, 0, 0);
                active.Queue.Post(Msg.Active, 0, 0, 0);
            }
            // A zero or negative size becomes 1 so the clamp ranges below stay valid.
            cw = Math.Max(1, p.W); ch = Math.Max(1, p.H);
            vx = Clamp(sx, 0, cw - 1);
            vy = Clamp(sy, 0, ch - 1);
            // The local cursor is pinned at the primary screen centre. Each real move is read as
            // an offset from this point.
            pinX = Native.GetSystemMetrics(Native.SM_CXSCREEN) / 2;
            pinY = Native.GetSystemMetrics(Native.SM_CYSCREEN) / 2;
            // Buttons and keys pressed before the hand-off are forgotten, so their release events
            // pass through to Windows.
            Array.Clear(buttons, 0, buttons.Length);
            keys.Clear();
            active = p;
            remote = true;
            p.Queue.Post(Msg.Active, 1, 0, 0);
            p.Queue.Post(Msg.Move, vx, vy, 0);
            Park(pinX, pinY);
            Raise(p);
        }

        private void Leave(int localX, int localY) {
            Peer gone = active;
            remote = false;
            active = null;
            if (gone != null) {
                gone.Queue.Post(Msg.ReleaseAll, 0, 0, 0);
                gone.Queue.Post(Msg.Active, 0, 0, 0);
            }
            keys.Clear();
            Array.Clear(buttons, 0, buttons.Length);
            // For 250 ms after returning, edge switches are refused so the landing position cannot
            // bounce straight back.
            cooldownUntil = Environment.TickCount + 250;
            Park(localX, localY);
            Raise(null);
        }

        private void Raise(Peer p) {
            var handler = ActiveChanged;
            // Subscriber exceptions are swallowed because this runs inside the hook callback and
            // under the lock.
            if (handler != null) { try { handler(p); } catch { } }
        }

        // A peer dropped mid-stream: never leave the pointer stranded there.
        public void OnPeerGone(Peer p) {
            lock (gate) {
                // Only acts if p is still the active peer, so a peer that was already left is
                // ignored.
                if (active == p) {
                    RefreshScreen();
                    Leave(Native.GetSystemMetrics(Native.SM_CXSCREEN) / 2,
                          Native.GetSystemMetrics(Native.SM_CYSCREEN) / 2);
                }
            }
            RefreshNeighbors();
        }

        // ----------------------------------------------------------- switching
        public void ForceLocal() {
            lock (gate) {
                if (!remote) return;
                RefreshScreen();
                Leave(Native.GetSystemMetrics(Native.SM_CXSCREEN) / 2,
                      Native.GetSystemMetrics(Native.SM_CYSCREEN) / 2);
            }
        }

        // Hotkey: step to the next layout cell (row by row, left->right within
        // a row), wrapping back to local after the last one. The hand-off lands
        // dead-centre.
        private void Cycle() {
            // Live peers are ordered by row, then by column.
            var order = allPeers().FindAll(x => x.Alive);
            order.Sort((a, b) => {
                int ac, ar, bc, br;
                cfg.TryGetCell(a.Id, out ac, out ar);
                cfg.TryGetCell(b.Id, out bc, out br);
                int row = ar.CompareTo(br);
                return row != 0 ? row : ac.CompareTo(bc);
            });
            lock (gate) {
                RefreshScreen();
                int localX = Native.GetSystemMetrics(Native.SM_CXSCREEN) / 2;
                int localY = Native.GetSystemMetrics(Native.SM_CYSCREEN) / 2;
                // IndexOf gives -1 for a peer missing from the list, so the cycle restarts at the
                // first peer.
                int cur = active != null ? order.IndexOf(active) : -1;
                int next = cur + 1;

                if (order.Count == 0) {
                    if (remote) Leave(localX, localY);
                    return;
                }
                // After the last peer the cycle returns to local.
                if (next >= order.Count) {
                    Leave(localX, localY);
                    return;
                }
                var p = order[next];
                SwitchTo(p, Math.Max(1, p.W) / 2, Math.Max(1, p.H) / 2);
            }
        }

        private static int Clamp(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }

        private static double Ratio(int v, int len) {
            // A length of 0 or 1 has no span and maps to the middle.
            if (len <= 1) return 0.5;
            // Example: v 959 with len 1920 gives 959/1919, about 0.5. The result is clamped to
            // 0..1 because the point may lie outside.
            double r = (double)v / (len - 1);
            return r < 0 ? 0 : (r > 1 ? 1 : r);
        }

        private bool NearEdge(int x, int y, out Edge edge) {
            int now = Environment.TickCount;
            if (now - lastScreenRefresh > 2000) {   // refresh the screen bounds at most every 2 s
                lastScreenRefresh = now;
                Native.VirtualScreen(out vsL, out vsT, out vsW, out vsH);
            }
            // These are inclusive pixel bounds. Example: vsL -1920 and vsW 3840 give right 1919.
            int right = vsL + vsW - 1, left = vsL, bottom = vsT + vsH - 1, top = vsT;
            // Only edges with a neighbour trigger. At a corner the checks run in this order, so
            // right wins over left and down over up.
            if (x >= right && mainNb[(int)Edge.Right] != null) { edge = Edge.Right; return true; }
            if (x <= left && mainNb[(int)Edge.Left] != null) { edge = Edge.Left; return true; }
            if (y >= bottom && mainNb[(int)Edge.Down] != null) { edge = Edge.Down; return true; }
            if (y <= top && mainNb[(int)Edge.Up] != null) { edge = Edge.Up; return true; }
            // The edge value is ignored when false is returned.
            edge = Edge.Right;
            return false;
        }

        private bool TryEdgeSwitch(int x, int y, Edge e) {
            if (Environment.TickCount < cooldownUntil) return false;
            // never steal the pointer while the user is dragging or in a context menu
            if ((Native.GetAsyncKeyState(0x01) & 0x8000) != 0) return false; // VK_LBUTTON
            if ((Native.GetAsyncKeyState(0x02) & 0x8000) != 0) return false; // VK_RBUTTON
            lock (gate) {
                RefreshScreen();
                var p = mainNb[(int)e];
                if (p == null || !p.Alive) return false;   // offline is not an error
                double rx = Ratio(x - vsL, vsW), ry = Ratio(y - vsT, vsH);
                int px, py;
                EntryPos(e, Math.Max(1, p.W), Math.Max(1, p.H), rx, ry, out px, out py);
                SwitchTo(p, px, py);
                return true;
            }
        }

        // ------------------------------------------------------------ mouse
        private void HandleMove(int dx, int dy) {
            lock (gate) {
                var p = active;
                if (!remote || p == null) return;
                int nx = vx + dx, ny = vy + dy;
                int crossed = -1;
                // TryCross applies Dx/Dy to the edge crossed.
                if (nx < 0) crossed = (int)Edge.Left;
                else if (nx > cw - 1) crossed = (int)Edge.Right;
                else if (ny < 0) crossed = (int)Edge.Up;
                else if (ny > ch - 1) crossed = (int)Edge.Down;

                // If nothing lies across the edge, the pointer stops at the peer's border.
                if (crossed >= 0 && TryCross((Edge)crossed, p)) return;

                vx = Clamp(nx, 0, cw - 1); vy = Clamp(ny, 0, ch - 1);
                p.Queue.Post(Msg.Move, vx, vy, 0);
            }
        }

        // Travel off edge `e` of the active peer onto a neighbouring cell (or back
        // to the main machine).
        private bool TryCross(Edge e, Peer from) {
            int fc, fr;
            if (!cfg.TryGetCell(from.Id, out fc, out fr)) return false;
            int tc = fc + Dx(e), tr = fr + Dy(e);
            string dest = cfg.WhoIsAt(tc, tr);
            // An empty string, by contrast, means the main machine.
            if (dest == null) return false;   // nothing at that cell

            double rx = Ratio(vx, cw), ry = Ratio(vy, ch); // current position as ratios
            if (dest.Length == 0) {            // main machine (empty id = local cell)
                RefreshScreen();
                int lx, ly;
                switch (e) {
                    // Lands one pixel inside the virtual screen so NearEdge does not see the
                    // pointer on the edge it came in through.
                    case Edge.Right: lx = vsL + 1; ly = vsT + (int)(ry * (vsH - 1)); break;
                    case Edge.Left: lx = vsL + vsW - 2; ly = vsT + (int)(ry * (vsH - 1)); break;
                    case Edge.Down: ly = vsT + 1; lx = vsL + (int)(rx * (vsW - 1)); break;
                    default: ly = vsT + vsH - 2; lx = vsL + (int)(rx * (vsW - 1)); break;
                }
                Leave(lx, ly);
                return true;
            }

            var peer = findPeer(dest);
            if (peer == null || !peer.Alive) return false;   // offline is not an error
            int px, py;
            EntryPos(e, Math.Max(1, peer.W), Math.Max(1, peer.H), rx, ry, out px, out py);
            SwitchTo(peer, px, py);
            return true;
        }

        private IntPtr MouseProc(int code, IntPtr wParam, IntPtr lParam) {
            // Negative codes must be passed on untouched.
            if (code < 0) return Native.CallNextHookEx(msHook, code, wParam, lParam);
            var info = (Native.MSLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(Native.MSLLHOOKSTRUCT));
            if ((info.flags & 1) != 0) // injected - ignore our own/remote injections
                return Native.CallNextHookEx(msHook, code, wParam, lParam);

            int msg = wParam.ToInt32();
            int ix = info.pt_x, iy = info.pt_y;
            var p = active;

            if (!remote || p == null) {
                // local: is the pointer sitting on the shared edge?
                Edge edge;
                if (msg == Native.WM_MOUSEMOVE && NearEdge(ix, iy, out edge)) {
                    if (TryEdgeSwitch(ix, iy, edge))
                        return (IntPtr)1; // consume so it doesn't bump back off the edge
                }
                return Native.CallNextHookEx(msHook, code, wParam, lParam);
            }

            // remote: consume real mouse input, forward it to the peer.
            // If the peer has gone away, drop back to local and let the input through.
            if (!p.Alive) { RecoverIfActivePeerDead(); return Native.CallNextHookEx(msHook, code, wParam, lParam); }
            bool passThrough = false;

            switch (msg) {
                case Native.WM_MOUSEMOVE: {
                    // Moves are consumed below, so the real cursor stays at the pin and each
                    // event's offset from it is the user's motion.
                    int dx = ix - pinX, dy = iy - pinY;
                    if (dx != 0 || dy != 0) {
                        // A jump this large is us repositioning the physical cursor,
                        // not the user. Feeding it back would walk it diagonally.
                        if (Math.Abs(dx) > 600 || Math.Abs(dy) > 600) Native.SetCursorPos(pinX, pinY);
                        else HandleMove(dx, dy);
                    }
                    break;
                }
                case Native.WM_LBUTTONDOWN: passThrough = !Button(p, 0, true); break;
                case Native.WM_LBUTTONUP: passThrough = !Button(p, 0, false); break;
                case Native.WM_RBUTTONDOWN: passThrough = !Button(p, 1, true); break;
                case Native.WM_RBUTTONUP: passThrough = !Button(p, 1, false); break;
                case Native.WM_MBUTTONDOWN: passThrough = !Button(p, 2, true); break;
                case Native.WM_MBUTTONUP: passThrough = !Button(p, 2, false); break;
                case Native.WM_XBUTTONDOWN:
                case Native.WM_XBUTTONUP: {
                    // The high word of mouseData, at offset 8 after the point, holds the X button
                    // number. 1 maps to index 3 and anything else to 4.
                    int xb = (Marshal.ReadInt32(lParam, 8) >> 16) & 0xFFFF; // XBUTTON1/2
                    passThrough = !Button(p, xb == 1 ? 3 : 4, msg == Native.WM_XBUTTONDOWN);
                    break;
                }
                case Native.WM_MOUSEWHEEL: {
                    // The high word is the signed wheel delta, hence the short cast.
                    int delta = (short)(Marshal.ReadInt32(lParam, 8) >> 16);
                    p.Queue.Post(Msg.Wheel, 0, delta, 0);
                    break;
                }
                case Native.WM_MOUSEHWHEEL: {
                    int delta = (short)(Marshal.ReadInt32(lParam, 8) >> 16);
                    p.Queue.Post(Msg.Wheel, delta, 0, 0);
                    break;
                }
            }
            // When passThrough is true the event goes on to the next hook instead of being consumed.
            if (passThrough) return Native.CallNextHookEx(msHook, code, wParam, lParam);
            return (IntPtr)1; // consume
        }

        private bool Button(Peer a, int index, bool down) {
            lock (gate) {
                // Every press while remote is recorded so its release can be matched.
                if (down) { buttons[index] = true; a.Queue.Post(Msg.Button, index, 1, 0); return true; }
                if (!buttons[index]) return false; // never pressed remotely: let Windows see this
                buttons[index] = false; a.Queue.Post(Msg.Button, index, 0, 0); return true;
            }
        }

        // ----------------------------------------------------------- keyboard
        private IntPtr KeyboardProc(int code, IntPtr wParam, IntPtr lParam) {
            if (code < 0) return Native.CallNextHookEx(kbHook, code, wParam, lParam);
            var info = (Native.KBDLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(Native.KBDLLHOOKSTRUCT));
            if ((info.flags & 0x10) != 0) return Native.CallNextHookEx(kbHook, code, wParam, lParam); // injected
            int vk = info.vkCode;
            int msg = wParam.ToInt32();
            bool down = msg == Native.WM_KEYDOWN || msg == Native.WM_SYSKEYDOWN;

            // Scroll Lock cycles through the peers and back to local. Swallow
            // auto-repeats so a held key doesn't chain hand-offs.
            if (cfg.ScrollLockHotkey && vk == 0x91 /* VK_SCROLL */) {
                // The hotkey is only taken when it can go somewhere. Otherwise Scroll Lock reaches
                // Windows as usual.
                if (remote || mainNbAny()) {
                    // Only the first down of a press cycles. Repeats are consumed until the key-up
                    // clears hotkeyDown.
                    if (down) { if (!hotkeyDown) { hotkeyDown = true; Cycle(); } }
                    else hotkeyDown = false;
                    return (IntPtr)1;
                }
            }

            var p = active;
            if (!remote || p == null) return Native.CallNextHookEx(kbHook, code, wParam, lParam);
            if (!p.Alive) { RecoverIfActivePeerDead(); return Native.CallNextHookEx(kbHook, code, wParam, lParam); } // dead peer: don't swallow input into the void
            var scan = info.scanCode;
            int extFlag;
            lock (gate) {
                if (down) keys.Add(vk);
                else if (!keys.Remove(vk)) return Native.CallNextHookEx(kbHook, code, wParam, lParam); // never took this key over: let Windows handle it
                // Bit 0 means extended key and bit 1 means key up. Example: releasing an extended
                // key gives 1 | 2 = 3.
                extFlag = (((info.flags & 0x01) != 0) ? 1 : 0) | (down ? 0 : 2);
                p.Queue.Post(Msg.Key, vk, scan, extFlag);
            }
            return (IntPtr)1;
        }

        /// <summary>
        /// True when the main machine has any neighbour or any peer is known.
        /// </summary>
        private bool mainNbAny() { for (int e = 0; e < 4; e++) if (mainNb[e] != null) return true; return allPeers().Count > 0; }
    }
}
