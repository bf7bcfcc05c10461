using System;
using System.Runtime.InteropServices;
using Xunit;

// Config.DirOverride and the stand-in's cursor and hooks are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EdgeLink.Tests
{
    // Plays Windows' part through the user32 stand-in: physical input reaches the installed hooks.
    internal static class Win32Stub
    {
        [DllImport("user32.dll")]
        public static extern IntPtr StubMouseEvent(int msg, int x, int y, uint data, uint flags);
        [DllImport("user32.dll")]
        public static extern IntPtr StubKeyEvent(int msg, int vk, int scan, uint flags);
    }
}
