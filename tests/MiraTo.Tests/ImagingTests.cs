using System;
using System.Drawing;
using System.IO;
using MiraTo.Imaging;
using MiraTo.Imaging.Processing;
using Xunit;

// The dialogs share one WinForms UI, which Mono runs on one thread at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MiraTo.Tests
{
    public class ImagingTests
    {
        // A grey image from a function of (x, y), y counted from the top.
        internal static unsafe VsImageData Gray(int w, int h, Func<int, int, int> f)
        {
            var img = new VsImageData(w, h, MiraTo.Imaging.PixelFormat.Pixel8bppGrayscale);
            byte* p = (byte*)img.Scan0;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    p[(img.Origin == Origin.BottomLeft ? h - 1 - y : y) * img.WidthBytes + x] = (byte)f(x, y);
            return img;
        }

        internal static unsafe uint Raw(VsImageData img, int x, int y)
        {
            byte* p = (byte*)img.Scan0 + (img.Origin == Origin.BottomLeft ? img.Height - 1 - y : y) * img.WidthBytes + x * img.BytesPerPixel;
            switch (img.BytesPerPixel)
            {
                case 1: return p[0];
                case 3: return (uint)(p[2] << 16 | p[1] << 8 | p[0]);
                default: return *(uint*)p;
            }
        }

        // Regions of the segmentation: 4-connected pieces that are not line.
        internal static int Regions(VsImageData seg)
        {
            int w = seg.Width, h = seg.Height, n = 0;
            var seen = new bool[w * h];
            var stack = new System.Collections.Generic.Stack<int>();
            for (int i = 0; i < w * h; i++)
            {
                if (seen[i] || Raw(seg, i % w, i / w) != 0) continue;
                n++; seen[i] = true; stack.Push(i);
                while (stack.Count > 0)
                {
                    int p = stack.Pop(), x = p % w, y = p / w;
                    foreach (int q in new[] { x > 0 ? p - 1 : -1, x < w - 1 ? p + 1 : -1, y > 0 ? p - w : -1, y < h - 1 ? p + w : -1 })
                        if (q >= 0 && !seen[q] && Raw(seg, q % w, q / w) == 0) { seen[q] = true; stack.Push(q); }
                }
            }
            return n;
        }

        [Fact]
        public void WatershedDrawsALineBetweenTwoDarkBlobs()
        {
            // Two dark blobs on a bright ground, with a little texture so the ground has shallow dips.
            Func<int, int, int> blobs = (x, y) =>
            {
                double a = Math.Sqrt((x - 20) * (x - 20) + (y - 20) * (y - 20)), b = Math.Sqrt((x - 44) * (x - 44) + (y - 20) * (y - 20));
                return (int)Math.Min(230, Math.Min(a, b) * 12 + 30) - ((x * 7 + y * 13) % 5);
            };
            using (VsImageData src = Gray(64, 40, blobs))
            using (var seg = new VsImageData(64, 40, MiraTo.Imaging.PixelFormat.Pixel32bppGrayscale))
            using (var display = new VsImageData(64, 40, MiraTo.Imaging.PixelFormat.Pixel24bppBgr))
            {
                var ws = new Watershed { Parameter = new WatershedParameter(1, 10, 255) };
                Assert.True(ws.DoProcessing(src, src, seg, display));
                // A line crosses between the blobs, and each blob centre is in a region of its own.
                bool line = false;
                for (int x = 25; x < 40; x++) line |= Raw(seg, x, 20) != 0;
                Assert.True(line);
                Assert.Equal(0u, Raw(seg, 20, 20));
                Assert.Equal(0u, Raw(seg, 44, 20));
                Assert.Equal(2, Regions(seg));
                // The display is the source with the lines over it.
                Assert.Equal(Raw(src, 20, 20) * 0x010101u, Raw(display, 20, 20));
                Assert.Equal(blobs(20, 20), (int)Raw(src, 20, 20));

                // Level 0 keeps every shallow dip of the texture: many more regions.
                ws.Parameter = new WatershedParameter(1, 0, 255);
                Assert.True(ws.DoProcessing(src, src, seg, display));
                Assert.True(Regions(seg) > 2);
                // Read as dark borders, the blobs are the ridges: no line runs between them.
                ws.Parameter = new WatershedParameter(0, 10, 255);
                Assert.True(ws.DoProcessing(src, src, seg, display));
                Assert.Equal(1, Regions(seg));
                Assert.False(ws.DoProcessing(src, null, seg, display));

                // The dialog without a filter image segments the source, preview after preview.
                using (var f = new FormSegmentation(src, null, seg))
                {
                    for (int i = 0; i < 2; i++)
                    {
                        f.UpdatePreview(new WatershedParameter(1, 10, 255));
                        Assert.Equal(2, Regions(seg));
                    }
                }
            }
        }
    }
}
