using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace EdgeLink
{
    // The EdgeLink mark, drawn in code so it is sharp at every size: two screens
    // joined by a link, on a gradient tile.
    static class LogoPainter
    {
        public static GraphicsPath RoundRect(RectangleF r, float rad)
        {
            var p = new GraphicsPath();
            // The diameter is capped so short or narrow rectangles still get a valid path.
            float d = Math.Max(0.01f, Math.Min(rad * 2f, Math.Min(r.Width, r.Height)));
            p.AddArc(r.X, r.Y, d, d, 180, 90);
            p.AddArc(r.Right - d, r.Y, d, d, 270, 90);
            p.AddArc(r.Right - d, r.Bottom - d, d, d, 0, 90);
            p.AddArc(r.X, r.Bottom - d, d, d, 90, 90);
            p.CloseFigure();
            return p;
        }

        // tile: the gradient square behind the mark; without it the mark is drawn in the accent colours.
        public static void Draw(Graphics g, RectangleF r, bool tile)
        {
            float s = Math.Min(r.Width, r.Height);
            var box = new RectangleF(r.X + (r.Width - s) / 2f, r.Y + (r.Height - s) / 2f, s, s);
            Color ink = Color.White;
            if (tile)
                using (var b = new LinearGradientBrush(box, Theme.Accent, Theme.Accent2, 45f))
                    Gfx.FillRound(g, b, box, s * 0.24f);
            else ink = Theme.Accent2;
            float u = s / 16f;
            using (var pen = new Pen(ink, Math.Max(1f, u * 1.2f)))
            using (var fill = new SolidBrush(ink))
            {
                // Left and right screens, slightly offset, and the link between them.
                var left = new RectangleF(box.X + 2.5f * u, box.Y + 4f * u, 5f * u, 4f * u);
                var right = new RectangleF(box.X + 8.5f * u, box.Y + 8f * u, 5f * u, 4f * u);
                Gfx.DrawRound(g, pen, left, u);
                Gfx.DrawRound(g, pen, right, u);
                g.DrawLine(pen, left.Right, left.Bottom - u, right.X, right.Y + u);
                g.FillEllipse(fill, left.Right - u * 0.8f, left.Bottom - u * 1.8f, u * 1.6f, u * 1.6f);
                g.FillEllipse(fill, right.X - u * 0.8f, right.Y + u * 0.2f, u * 1.6f, u * 1.6f);
            }
        }

        public static Icon ToIcon(int size)
        {
            using (var bmp = new Bitmap(size, size))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    Gfx.Quality(g);
                    Draw(g, new RectangleF(0, 0, size, size), true);
                }
                return Icon.FromHandle(bmp.GetHicon());
            }
        }
    }
}
