using System;
using System.Drawing;
using System.Windows.Forms;

namespace EdgeLink
{
    // ---- DPI -------------------------------------------------------------
    // The UI is laid out in pixels for 96 DPI; the layout is grown here, once,
    // to the real screen DPI.
    static class Dpi
    {
        // Measured once from the screen.
        public static readonly float K = Measure();

        static float Measure()
        {
            // Never below 1, so low-DPI screens are not shrunk. 144 DPI gives 1.5; a failure gives
            // 1.
            try { using (var g = Graphics.FromHwnd(IntPtr.Zero)) return Math.Max(1f, g.DpiX / 96f); }
            catch { return 1f; }
        }

        /// <summary>
        /// At K = 1.5, S(10) is 15.
        /// </summary>
        public static int S(int v) { return (int)Math.Round(v * K); }

        // Scale a window's whole control tree, position AND size. Field paints in
        // fixed device pixels and is skipped - only its position scales. Call
        // exactly once per control.
        public static void ScaleTree(Control root)
        {
            if (K == 1f) return;
            foreach (Control c in root.Controls)
            {
                c.SetBounds((int)Math.Round(c.Left * K), (int)Math.Round(c.Top * K),
                            (int)Math.Round(c.Width * K), (int)Math.Round(c.Height * K));
                // Children are scaled recursively because their bounds are relative to the parent.
                if (!(c is Field)) ScaleTree(c);
            }
        }
    }
}
