using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace EdgeLink
{
    // Replays what the main PC sends as real input on this PC. Remembers what it
    // holds down so a drop or ReleaseAll never leaves a button or key stuck.
    internal sealed class InputInjector
    {
        private const uint MOVE = 0x0001, WHEEL = 0x0800, HWHEEL = 0x1000, ABSOLUTE = 0x8000;
        private const uint KEYEVENTF_EXTENDEDKEY = 0x0001, KEYEVENTF_KEYUP = 0x0002;
        // Down flag per button index 0-4 (left, right, middle, X1, X2); the up flag is twice it.
        private static readonly uint[] DownFlags = { 0x0002, 0x0008, 0x0020, 0x0080, 0x0080 };

        private readonly bool[] held = new bool[5];
        private readonly Dictionary<int, int> keys = new Dictionary<int, int>();   // vk -> scan | ext << 16
        private readonly object gate = new object();

        // Keys whose scan code needs the E0 prefix: arrows, the navigation block, right-hand modifiers, Windows keys.
        public static bool IsExtendedVk(int vk)
        {
            switch (vk)
            {
                case 0x21: case 0x22: case 0x23: case 0x24: case 0x25: case 0x26: case 0x27: case 0x28:
                case 0x2C: case 0x2D: case 0x2E: case 0x5B: case 0x5C: case 0x5D: case 0x6F: case 0x90:
                case 0xA3: case 0xA5:
                    return true;
            }
            return false;
        }

        // Absolute position in this PC's primary-screen pixels.
        public void Move(int x, int y)
        {
            int w = Math.Max(2, Native.GetSystemMetrics(Native.SM_CXSCREEN)), h = Math.Max(2, Native.GetSystemMetrics(Native.SM_CYSCREEN));
            x = Math.Max(0, Math.Min(w - 1, x)); y = Math.Max(0, Math.Min(h - 1, y));
            Mouse((int)(((long)x * 65535 + (w - 1) / 2) / (w - 1)), (int)(((long)y * 65535 + (h - 1) / 2) / (h - 1)), 0, MOVE | ABSOLUTE);
        }

        public void Button(int index, bool down)
        {
            if (index < 0 || index > 4) return;
            lock (gate)
            {
                if (held[index] == down) return;
                held[index] = down;
            }
            uint data = index == 3 ? 1u : (index == 4 ? 2u : 0u);
            Mouse(0, 0, data, down ? DownFlags[index] : DownFlags[index] * 2);
        }

        public void Wheel(int horizontal, int vertical)
        {
            if (vertical != 0) Mouse(0, 0, (uint)vertical, WHEEL);
            if (horizontal != 0) Mouse(0, 0, (uint)horizontal, HWHEEL);
        }

        // flags: bit 0 extended key, bit 1 key up.
        public void Key(int vk, int scan, int flags)
        {
            bool up = (flags & 2) != 0;
            lock (gate)
            {
                if (up) keys.Remove(vk);
                else keys[vk] = scan | ((flags & 1) << 16);
            }
            SendKey(vk, scan, (flags & 1) != 0, up);
        }

        public void ReleaseAll()
        {
            List<KeyValuePair<int, int>> down;
            bool[] buttons = new bool[5];
            lock (gate)
            {
                down = new List<KeyValuePair<int, int>>(keys);
                keys.Clear();
                Array.Copy(held, buttons, 5);
            }
            foreach (var k in down) SendKey(k.Key, k.Value & 0xFFFF, (k.Value >> 16) != 0, true);
            for (int i = 0; i < 5; i++) if (buttons[i]) Button(i, false);
        }

        private static void SendKey(int vk, int scan, bool extended, bool up)
        {
            var input = new Native.INPUT { type = 1 };
            input.u.ki.wVk = (ushort)vk;
            input.u.ki.wScan = (ushort)scan;
            input.u.ki.dwFlags = (extended ? KEYEVENTF_EXTENDEDKEY : 0) | (up ? KEYEVENTF_KEYUP : 0);
            Native.SendInput(1, new[] { input }, Marshal.SizeOf(typeof(Native.INPUT)));
        }

        private static void Mouse(int dx, int dy, uint data, uint flags)
        {
            var input = new Native.INPUT { type = 0 };
            input.u.mi.dx = dx; input.u.mi.dy = dy; input.u.mi.mouseData = data; input.u.mi.dwFlags = flags;
            Native.SendInput(1, new[] { input }, Marshal.SizeOf(typeof(Native.INPUT)));
        }
    }
}
