using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace EdgeLink.Tests
{
    public class InputRouterTests
    {
        private readonly Config cfg = new Config();
        private readonly Dictionary<string, Peer> peers = new Dictionary<string, Peer>();
        private readonly Peer right, left;

        public InputRouterTests()
        {
            right = Add("right", 1920, 1080);   // EnsureSlot puts the first one straight right of (2,1)
            left = Add("left", 1280, 720);      // and the next one to the left
        }

        private Peer Add(string id, int w, int h)
        {
            var p = new Peer { Id = id, Name = id, W = w, H = h };
            peers[id] = p;
            cfg.EnsureSlot(id, id);
            return p;
        }

        private InputRouter NewRouter()
        {
            return new InputRouter(cfg, id => peers.TryGetValue(id, out Peer p) ? p : null, () => new List<Peer>(peers.Values)) { TestMode = true };
        }

        private static List<InMsg> Drain(Peer p)
        {
            var l = new List<InMsg>();
            p.Queue.Take(l, 0);
            return l;
        }

        [Fact]
        public void ForceSwitchPostsActiveAndCentredMove()
        {
            var r = NewRouter();
            r.ForceSwitchForTest(right);
            var m = Drain(right);
            Assert.Equal(Msg.Active, m[0].Type); Assert.Equal(1, m[0].A);
            Assert.Equal(Msg.Move, m[1].Type); Assert.Equal(960, m[1].A); Assert.Equal(540, m[1].B);
            Assert.Same(right, r.ActivePeer);
            r.ForceLocal();
            m = Drain(right);
            Assert.Equal(Msg.ReleaseAll, m[0].Type);
            Assert.Equal(Msg.Active, m[1].Type); Assert.Equal(0, m[1].A);
            Assert.False(r.IsRemote);
        }

        [Fact]
        public void HookedMovesCrossEdgesAndInputIsForwarded()
        {
            using (var r = NewRouter())
            {
                Peer seen = null;
                r.ActiveChanged += p => seen = p;
                r.Start();
                // Away from the edge nothing happens and the move passes to Windows.
                Assert.Equal(IntPtr.Zero, Win32Stub.StubMouseEvent(Native.WM_MOUSEMOVE, 1000, 540, 0, 0));
                Assert.False(r.IsRemote);
                // At the right edge the right-hand neighbour takes over, entering on its left side.
                Assert.NotEqual(IntPtr.Zero, Win32Stub.StubMouseEvent(Native.WM_MOUSEMOVE, 1919, 540, 0, 0));
                Assert.Same(right, seen);
                var m = Drain(right);
                Assert.Equal(Msg.Active, m[0].Type);
                Assert.Equal(Msg.Move, m[1].Type); Assert.Equal(0, m[1].A); Assert.InRange(m[1].B, 538, 541);

                // While remote, motion is read relative to the pinned centre and consumed.
                Assert.NotEqual(IntPtr.Zero, Win32Stub.StubMouseEvent(Native.WM_MOUSEMOVE, 960 + 25, 540 - 10, 0, 0));
                m = Drain(right);
                Assert.Equal(Msg.Move, m[0].Type); Assert.Equal(25, m[0].A); Assert.InRange(m[0].B, 528, 531);
                Win32Stub.StubMouseEvent(Native.WM_LBUTTONDOWN, 960, 540, 0, 0);
                Win32Stub.StubMouseEvent(Native.WM_MOUSEWHEEL, 960, 540, unchecked((uint)(-120 << 16)), 0);
                Win32Stub.StubKeyEvent(Native.WM_KEYDOWN, 0x41, 0x1E, 0);
                m = Drain(right);
                Assert.Equal(Msg.Button, m[0].Type); Assert.Equal(0, m[0].A); Assert.Equal(1, m[0].B);
                Assert.Equal(Msg.Wheel, m[1].Type); Assert.Equal(-120, m[1].B);
                Assert.Equal(Msg.Key, m[2].Type); Assert.Equal(0x41, m[2].A); Assert.Equal(0x1E, m[2].B); Assert.Equal(0, m[2].C);
                // A key that went down before the hand-off is released locally, not sent.
                Assert.Equal(IntPtr.Zero, Win32Stub.StubKeyEvent(0x0101, 0x42, 0x30, 0));

                // Injected input is never taken over.
                Assert.Equal(IntPtr.Zero, Win32Stub.StubMouseEvent(Native.WM_MOUSEMOVE, 0, 0, 0, 1));

                // Travelling off the peer's left side lands back on this PC, just inside its right edge.
                Win32Stub.StubMouseEvent(Native.WM_MOUSEMOVE, 960 - 100, 540, 0, 0);
                Assert.Null(seen);
                Assert.False(r.IsRemote);
            }
        }

        [Fact]
        public void ScrollLockCyclesThroughPeersAndBack()
        {
            using (var r = NewRouter())
            {
                r.Start();
                var order = new List<Peer>();
                for (int i = 0; i < 3; i++)
                {
                    Assert.NotEqual(IntPtr.Zero, Win32Stub.StubKeyEvent(Native.WM_KEYDOWN, 0x91, 0x46, 0));
                    // An auto-repeat while held does not step again.
                    Win32Stub.StubKeyEvent(Native.WM_KEYDOWN, 0x91, 0x46, 0);
                    Win32Stub.StubKeyEvent(0x0101, 0x91, 0x46, 0);
                    order.Add(r.ActivePeer);
                }
                // Row by row, left to right: (1,1) then (3,1), then back to this PC.
                Assert.Equal(new Peer[] { left, right, null }, order);

                // A peer that has gone offline is stepped over.
                left.Alive = false;
                Win32Stub.StubKeyEvent(Native.WM_KEYDOWN, 0x91, 0x46, 0);
                Win32Stub.StubKeyEvent(0x0101, 0x91, 0x46, 0);
                Assert.Same(right, r.ActivePeer);
                r.ForceLocal();

                cfg.ScrollLockHotkey = false;
                Assert.Equal(IntPtr.Zero, Win32Stub.StubKeyEvent(Native.WM_KEYDOWN, 0x91, 0x46, 0));
                Win32Stub.StubKeyEvent(0x0101, 0x91, 0x46, 0);
            }
        }

        [Fact]
        public void DeadActivePeerGivesControlBack()
        {
            var r = NewRouter();
            r.ForceSwitchForTest(left);
            left.Alive = false;
            Assert.True(r.RecoverIfActivePeerDead());
            Assert.False(r.IsRemote);
            Assert.Null(r.ActivePeer);
        }
    }
}
