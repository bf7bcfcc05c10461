using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using MiraTo.Imaging;
using MiraTo.Imaging.Processing;
using Xunit;

namespace MiraTo.Tests
{
    public class EdgeLinkAndSaveTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "mirato-save-" + Guid.NewGuid().ToString("N"));

        public EdgeLinkAndSaveTests() { Directory.CreateDirectory(dir); }

        public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

        // A strong step at x = 32 and a faint one at x = 16.
        private static VsImageData Steps() { return ImagingTests.Gray(48, 32, (x, y) => x < 16 ? 100 : x < 32 ? 112 : 220); }

        /// <summary>
        /// Counts the pixels above 128, the ones treated as edge.
        /// </summary>
        private static int Bright(VsImageData img)
        {
            int n = 0;
            for (int y = 0; y < img.Height; y++) for (int x = 0; x < img.Width; x++) if (ImagingTests.Raw(img, x, y) > 128) n++;
            return n;
        }

        [Fact]
        public void EdgeLinkFollowsEdgeStrengthAndInvert()
        {
            using (VsImageData src = Steps())
            using (var weak = new VsImageData(48, 32, MiraTo.Imaging.PixelFormat.Pixel8bppGrayscale))
            using (var strong = new VsImageData(48, 32, MiraTo.Imaging.PixelFormat.Pixel8bppGrayscale))
            using (var inverted = new VsImageData(48, 32, MiraTo.Imaging.PixelFormat.Pixel8bppGrayscale))
            {
                // The first argument is invert and the sixth is the table; 250 stands for edge
                // strength 5.
                var el = new EdgeLink { Parameter = new ElinkParameter(0, 64, 4, 20, 0, 250, 1) };
                Assert.True(el.DoProcessing(src, weak));
                // The table is 255 minus the edge strength: 255 - 215 = 40.
                el.Parameter = new ElinkParameter(0, 64, 4, 20, 0, 40, 1);      // edge strength 215: a low table
                Assert.True(el.DoProcessing(src, strong));
                Assert.True(ImagingTests.Raw(strong, 32, 10) > 128);             // the strong step is an edge
                Assert.True(ImagingTests.Raw(strong, 8, 10) < 128);               // flat ground is not
                // A lower table lets more pixels through as edges.
                Assert.True(Bright(strong) > Bright(weak));
                el.Parameter = new ElinkParameter(1, 64, 4, 20, 0, 40, 1);
                Assert.True(el.DoProcessing(src, inverted));
                // Inverted output is 255 minus the plain output, sampled every 3rd column of row
                // 10.
                for (int x = 0; x < 48; x += 3) Assert.Equal(255 - ImagingTests.Raw(strong, x, 10), ImagingTests.Raw(inverted, x, 10));
            }
        }

        [Fact]
        public void EdgeLinkDialogWithoutImagesEditsAndSavesParametersOnly()
        {
            // With no images, Preview is disabled but OK still works, and the form is only as wide
            // as the panel plus 20.
            using (var f = new FormEdgeLink(null, null))
            {
                Control panel = f.Controls.OfType<Panel>().Single();
                Assert.False(panel.Controls.OfType<Button>().Single(b => b.Text == "Preview").Enabled);
                Assert.True(panel.Controls.OfType<Button>().Single(b => b.Text == "OK").Enabled);
                Assert.Equal(panel.Width + 20, f.Width);

                // OK keeps the parameters and saves them: edge strength 200 is stored as 55.
                string path = Application.StartupPath + @"\ProfileElink.xml";
                File.Delete(path);
                f.Show();
                ((TrackBar)f.Controls.Find("trackEdgeStrength", true).Single()).Value = 200;
                panel.Controls.OfType<Button>().Single(b => b.Text == "OK").PerformClick();
                // 255 - 200 = 55, the same mapping as the table above.
                Assert.Equal(55, f.Parameter.TableHigh);
                Assert.Equal(55, new MiraTo.Profile.Xml(path).GetValue("Elink", "TableHigh", 0));
                File.Delete(path);
            }
        }

        /// <summary>
        /// Sets the form's private _saveParam through reflection, so the field name must match the
        /// form's.
        /// </summary>
        private static void Set(FormSaveFile f, int type, int format, string path)
        {
            var p = (ParamSaveImageSegmentation)typeof(FormSaveFile).GetField("_saveParam", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
            p.FileType = type; p.FormatType = format; p.FilePath = path;
        }

        [Fact]
        public void SaveWritesTheDisplayAndTheSegmentation()
        {
            using (VsImageData src = Steps())
            using (var display = new VsImageData(48, 32, MiraTo.Imaging.PixelFormat.Pixel24bppBgr))
            using (var seg = new VsImageData(48, 32, MiraTo.Imaging.PixelFormat.Pixel32bppGrayscale))
            using (VsImageData ridge = ImagingTests.Gray(48, 32, (x, y) => x == 24 ? 230 : 100))
            using (var f = new FormSaveFile(src, display, seg))
            {
                VsiCommon.VsiCopyImageData(src.ImageData, display.ImageData);
                // A non-zero result means the segmentation succeeded; the ridge at x = 24 gives
                // one boundary line.
                Assert.True(VsiProcessing.VsiWatershedSegmentation(ridge.ImageData, seg.ImageData, 5, 255, 1) != 0);

                // FileType 0 saves the display and 1 the segmentation; FormatType 0 is BMP and 1
                // is JPEG.
                Set(f, 0, 0, "");
                Assert.False(f.DoProcessing());                       // no path, no file

                string bmp = Path.Combine(dir, "display.bmp"), jpg = Path.Combine(dir, "display.jpg"), bin = Path.Combine(dir, "segments.bmp");
                Set(f, 0, 0, bmp);
                Assert.True(f.DoProcessing());
                Set(f, 0, 1, jpg);
                Assert.True(f.DoProcessing());
                using (var b = new Bitmap(bmp))
                {
                    Assert.Equal(new Size(48, 32), b.Size);
                    Assert.Equal(Color.FromArgb(220, 220, 220), b.GetPixel(40, 2));   // the right way up and round
                    Assert.Equal(Color.FromArgb(100, 100, 100), b.GetPixel(4, 30));
                }
                using (var j = new Bitmap(jpg))
                {
                    Assert.Equal(new Size(48, 32), j.Size);
                    // JPEG is lossy, so the 220 column is only checked within 200-240.
                    Assert.InRange(j.GetPixel(42, 16).R, 200, 240);
                }

                Set(f, 1, 0, bin);
                Assert.True(f.DoProcessing());
                using (var b = new Bitmap(bin))
                {
                    Assert.Equal(new Size(48, 32), b.Size);
                    // Binary: the line along the ridge is white, the regions either side black.
                    Assert.Equal(255, b.GetPixel(24, 10).R);
                    Assert.All(Enumerable.Range(0, 48).Where(x => x != 24), x => Assert.Equal(0, b.GetPixel(x, 10).R));
                }
            }
        }

        [Fact]
        public void FileDialogFiltersJoinBmpAndJpeg()
        {
            // These strings must match exactly, because the file dialogs split them on '|'.
            Assert.Equal("Bitmap (*.bmp)|*.bmp", FileDialogUtil.BmpFilter);
            Assert.Equal("Bitmap (*.bmp)|*.bmp|JPEG (*.jpg;*.jpeg)|*.jpg;*.jpeg", FileDialogUtil.ImageFileFilters);
        }
    }
}
