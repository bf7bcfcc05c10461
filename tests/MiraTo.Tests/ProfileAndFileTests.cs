using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MiraTo.Imaging;
using MiraTo.Imaging.Processing;
using Xunit;

namespace MiraTo.Tests
{
    public class ProfileAndFileTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "mirato-" + Guid.NewGuid().ToString("N"));

        public ProfileAndFileTests() { Directory.CreateDirectory(dir); }

        public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

        [Fact]
        public void XmlProfileKeepsValuesAndGivesDefaults()
        {
            string path = Path.Combine(dir, "Profile.xml");
            // A profile on a missing file answers every read with the given default.
            MiraTo.Profile.Profile p = new MiraTo.Profile.Xml(path);
            Assert.Equal(7, p.GetValue("Segmentation", "WaterLevelLow", 7));
            Assert.Equal("none", p.GetValue("SaveSeg", "FilePath", "none"));
            p.SetValue("Segmentation", "WaterLevelLow", 42);
            p.SetValue("SaveSeg", "FilePath", @"C:\out\a.bmp");
            // Setting a key again overwrites it, so only 43 is kept.
            p.SetValue("Segmentation", "WaterLevelLow", 43);

            // A fresh instance reads the file, so this proves the values were written out.
            MiraTo.Profile.Profile q = new MiraTo.Profile.Xml(path);
            Assert.Equal(43, q.GetValue("Segmentation", "WaterLevelLow", 0));
            Assert.Equal(@"C:\out\a.bmp", q.GetValue("SaveSeg", "FilePath", ""));
            Assert.Equal(5, q.GetValue("Segmentation", "Missing", 5));
            // The stored value is a path, not a number, so the int read falls back to its default.
            Assert.Equal(9, q.GetValue("SaveSeg", "FilePath", 9));         // not a number
            File.WriteAllText(path, "not xml");
            // An unreadable file gives defaults instead of throwing.
            Assert.Equal(3, new MiraTo.Profile.Xml(path).GetValue("Segmentation", "WaterLevelLow", 3));
        }

        [Fact]
        public void ImagesLoadFromBmpAndJpegAndCopy()
        {
            string bmp = Path.Combine(dir, "c.bmp"), jpg = Path.Combine(dir, "g.jpg");
            using (var b = new Bitmap(30, 20, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
            {
                // Red x*8 reaches at most 232 and green y*12 at most 228, so both fit in a byte.
                for (int y = 0; y < 20; y++) for (int x = 0; x < 30; x++) b.SetPixel(x, y, Color.FromArgb(x * 8, y * 12, 200));
                b.Save(bmp, ImageFormat.Bmp);
                b.Save(jpg, ImageFormat.Jpeg);
            }
            using (VsImageData img = VsImageData.FromFile(bmp))
            using (VsImageData copy = img.Copy())
            {
                Assert.Equal(new Size(30, 20), img.Size);
                Assert.Equal(MiraTo.Imaging.PixelFormat.Pixel24bppBgr, img.PixelFormat);
                Assert.Equal(24, img.BitCount);
                // At (16, 3), red 128, green 36 and blue 200 pack to 8398024, red in the high
                // byte.
                Assert.Equal((uint)(16 * 8 << 16 | 3 * 12 << 8 | 200), ImagingTests.Raw(img, 16, 3));
                for (int y = 0; y < 20; y++) for (int x = 0; x < 30; x++) Assert.Equal(ImagingTests.Raw(img, x, y), ImagingTests.Raw(copy, x, y));
            }
            using (VsImageData img = VsImageData.FromFile(jpg))
            {
                Assert.Equal(new Size(30, 20), img.Size);
                uint c = ImagingTests.Raw(img, 16, 3);
                // JPEG tolerance is ±16: red 112-144 and blue 184-216.
                Assert.InRange((int)(c >> 16), 16 * 8 - 16, 16 * 8 + 16);
                Assert.InRange((int)(c & 255), 184, 216);
            }
            // A missing file yields null instead of an exception.
            Assert.Null(VsImageData.FromFile(Path.Combine(dir, "missing.jpg")));

            // Dispose frees the image itself: twenty 16 MB images leave the process no bigger.
            long before = System.Diagnostics.Process.GetCurrentProcess().VirtualMemorySize64;
            // Each image is 2048*2048*4 bytes, 16 MB; twenty of them total 320 MB, but growth must
            // stay under 100 MB.
            for (int i = 0; i < 20; i++) new VsImageData(2048, 2048, MiraTo.Imaging.PixelFormat.Pixel32bppGrayscale).Dispose();
            Assert.True(System.Diagnostics.Process.GetCurrentProcess().VirtualMemorySize64 - before < 100L << 20);
        }

        [Fact]
        public void FormDummyShowsGrain3AndThePreviewZooms()
        {
            string cwd = Environment.CurrentDirectory;
            // Relative paths then resolve beside the test assemblies; the old directory is
            // restored in finally.
            Environment.CurrentDirectory = Path.GetDirectoryName(typeof(FormDummy).Assembly.Location);
            try
            {
                using (var f = new FormDummy())
                {
                    f.Show();
                    // Lets the shown form handle its pending messages before the preview is read.
                    Application.DoEvents();
                    PreviewPanel preview = f.Controls.OfType<PreviewPanel>().Single();
                    Assert.Equal(new Size(320, 240), preview.ImageData.Size);

                    ComboBox combo = preview.Controls.OfType<Panel>().Single().Controls.OfType<ComboBox>().Single();
                    Button[] buttons = combo.Parent.Controls.OfType<Button>().ToArray();
                    Button plus = buttons.Single(b => b.Text == "+"), minus = buttons.Single(b => b.Text == "-");
                    Assert.Equal(0, combo.SelectedIndex);              // fit to window
                    plus.PerformClick();
                    Assert.Equal(0, combo.SelectedIndex);              // +/- do nothing while fitting
                    // Index 9 is 2.0; from there each + or - moves by 1: 3, then back to 1.
                    combo.SelectedIndex = 9;
                    Assert.Equal(2.0, preview.Zoom);
                    plus.PerformClick();
                    Assert.Equal(3.0, preview.Zoom);
                    minus.PerformClick(); minus.PerformClick();
                    Assert.Equal(1.0, preview.Zoom);
                    combo.SelectedIndex = 2;
                    minus.PerformClick();
                    Assert.Equal(0.06, preview.Zoom);                  // the smallest step stays
                    // The last item is 20, and + stays there just as - stays at the smallest,
                    // 0.06.
                    combo.SelectedIndex = combo.Items.Count - 1;
                    plus.PerformClick();
                    Assert.Equal(20.0, preview.Zoom);
                }
            }
            finally { Environment.CurrentDirectory = cwd; }
        }
    }
}
