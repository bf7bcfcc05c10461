// Stand-in for the IS3 image-file library that MiraTo links against: only the calls it makes,
// with the reading and JPEG writing handed to System.Drawing. Pixel buffers given to the
// writers are top-down, RGB order, rows padded to 4 bytes.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace IS3
{
    [StructLayout(LayoutKind.Sequential)]
    public struct DPIStruct
    {
        public uint hDPI;
        public uint vDPI;
    }

    public static class ISource
    {
        internal static uint lastError;

        public static int IS3Initialize(string key) { lastError = 0; return 1; }

        public static uint IS3GetLastError() { return lastError; }

        internal static IntPtr Handle(object o) { return GCHandle.ToIntPtr(GCHandle.Alloc(o)); }

        internal static T Target<T>(IntPtr h) where T : class { return h == IntPtr.Zero ? null : GCHandle.FromIntPtr(h).Target as T; }

        internal static void Free(IntPtr h) { if (h != IntPtr.Zero) GCHandle.FromIntPtr(h).Free(); }
    }

    public static class Source
    {
        internal sealed class FileSource { public string Path; }

        public static IntPtr IS3OpenFileSource(string path)
        {
            if (!File.Exists(path)) { ISource.lastError = 2; return IntPtr.Zero; }
            ISource.lastError = 0;
            return ISource.Handle(new FileSource { Path = path });
        }

        public static void IS3CloseSource(IntPtr source) { ISource.Free(source); }

        public static IntPtr IS3OpenFileDest(string path, bool append)
        {
            try
            {
                var s = new FileStream(path, append ? FileMode.Append : FileMode.Create, FileAccess.Write);
                ISource.lastError = 0;
                return ISource.Handle(s);
            }
            catch (Exception) { ISource.lastError = 3; return IntPtr.Zero; }
        }

        public static void IS3CloseDest(IntPtr dest)
        {
            var s = ISource.Target<FileStream>(dest);
            if (s != null) s.Dispose();
            ISource.Free(dest);
        }
    }

    public static class Read
    {
        // A packed DIB (BITMAPINFOHEADER, palette, bottom-up rows) in memory from AllocHGlobal:
        // 8 bits with a grey palette for grey images, 24 bits otherwise.
        public static IntPtr IS3ReadImageToDIB(IntPtr source)
        {
            var src = ISource.Target<Source.FileSource>(source);
            if (src == null) { ISource.lastError = 1; return IntPtr.Zero; }
            using (var img = new Bitmap(src.Path))
            {
                bool gray = img.PixelFormat == System.Drawing.Imaging.PixelFormat.Format8bppIndexed;
                int w = img.Width, h = img.Height, bits = gray ? 8 : 24;
                int stride = (w * bits + 31) / 32 * 4, colors = gray ? 256 : 0;
                byte[] dib = new byte[40 + colors * 4 + stride * h];
                Header(dib, 0, w, h, bits, colors);
                for (int i = 0; i < colors; i++)
                {
                    Color c = img.Palette.Entries.Length > i ? img.Palette.Entries[i] : Color.FromArgb(i, i, i);
                    dib[40 + i * 4] = c.B; dib[41 + i * 4] = c.G; dib[42 + i * 4] = c.R;
                }
                var fmt = gray ? System.Drawing.Imaging.PixelFormat.Format8bppIndexed : System.Drawing.Imaging.PixelFormat.Format24bppRgb;
                BitmapData d = img.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, fmt);
                try
                {
                    int rowBytes = w * bits / 8, off = 40 + colors * 4;
                    for (int y = 0; y < h; y++)
                        Marshal.Copy(d.Scan0 + y * d.Stride, dib, off + (h - 1 - y) * stride, rowBytes);
                }
                finally { img.UnlockBits(d); }
                IntPtr p = Marshal.AllocHGlobal(dib.Length);
                Marshal.Copy(dib, 0, p, dib.Length);
                ISource.lastError = 0;
                return p;
            }
        }

        internal static void Header(byte[] b, int at, int w, int h, int bits, int colors)
        {
            Put(b, at, 40); Put(b, at + 4, w); Put(b, at + 8, h);
            b[at + 12] = 1; b[at + 14] = (byte)bits;
            Put(b, at + 20, (w * bits + 31) / 32 * 4 * h);
            Put(b, at + 24, 3780); Put(b, at + 28, 3780);   // 96 dpi
            Put(b, at + 32, colors);
        }

        internal static void Put(byte[] b, int at, int v) { BitConverter.GetBytes(v).CopyTo(b, at); }
    }

    public static class Write
    {
        // With a palette the pixels are indices (8 or 32 bits each) and an 8-bit BMP is written;
        // without one, 24 or 32-bit pixels are written as they are.
        public static uint IS3WriteBMP(IntPtr dest, IntPtr pixels, uint width, uint height, uint bitDepth, uint paletteColors, IntPtr palette, ref DPIStruct dpi, uint flags)
        {
            var s = ISource.Target<FileStream>(dest);
            if (s == null || pixels == IntPtr.Zero) { ISource.lastError = 1; return 0; }
            int w = (int)width, h = (int)height, inBits = (int)bitDepth;
            int outBits = paletteColors > 0 ? 8 : inBits, colors = paletteColors > 0 ? (int)paletteColors : 0;
            int inStride = (w * inBits + 31) / 32 * 4, outStride = (w * outBits + 31) / 32 * 4;
            byte[] src = new byte[inStride * h];
            Marshal.Copy(pixels, src, 0, src.Length);
            int off = 14 + 40 + colors * 4;
            byte[] file = new byte[off + outStride * h];
            file[0] = (byte)'B'; file[1] = (byte)'M';
            Read.Put(file, 2, file.Length); Read.Put(file, 10, off);
            Read.Header(file, 14, w, h, outBits, colors);
            if (dpi.hDPI > 0) { Read.Put(file, 14 + 24, (int)(dpi.hDPI * 10000 / 254)); Read.Put(file, 14 + 28, (int)(dpi.vDPI * 10000 / 254)); }
            if (colors > 0) Marshal.Copy(palette, file, 54, colors * 4);
            int bpp = inBits / 8;
            for (int y = 0; y < h; y++)
            {
                int si = y * inStride, di = off + (h - 1 - y) * outStride;   // BMP rows run bottom-up
                for (int x = 0; x < w; x++, si += bpp)
                {
                    if (colors > 0) file[di + x] = (byte)(bpp == 4 ? Math.Min(255u, BitConverter.ToUInt32(src, si)) : src[si]);
                    else
                    {
                        // RGB in, BGR in the file.
                        file[di + x * bpp] = src[si + 2]; file[di + x * bpp + 1] = src[si + 1]; file[di + x * bpp + 2] = src[si];
                        if (bpp == 4) file[di + x * 4 + 3] = src[si + 3];
                    }
                }
            }
            s.Write(file, 0, file.Length);
            ISource.lastError = 0;
            return 1;
        }

        public static uint IS3WriteJPG(IntPtr dest, IntPtr pixels, uint width, uint height, int quality, uint bitDepth, ref DPIStruct dpi, uint flags)
        {
            var s = ISource.Target<FileStream>(dest);
            if (s == null || pixels == IntPtr.Zero) { ISource.lastError = 1; return 0; }
            int w = (int)width, h = (int)height, bpp = (int)bitDepth / 8, stride = (w * (int)bitDepth + 31) / 32 * 4;
            byte[] src = new byte[stride * h];
            Marshal.Copy(pixels, src, 0, src.Length);
            using (var bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
            {
                BitmapData d = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, bmp.PixelFormat);
                byte[] row = new byte[d.Stride];
                for (int y = 0; y < h; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        int si = y * stride + x * bpp;
                        // Grey pixels fill all three channels; colour ones go from RGB to GDI+'s BGR.
                        row[x * 3] = src[si + (bpp >= 3 ? 2 : 0)]; row[x * 3 + 1] = src[si + (bpp >= 3 ? 1 : 0)]; row[x * 3 + 2] = src[si];
                    }
                    Marshal.Copy(row, 0, d.Scan0 + y * d.Stride, d.Stride);
                }
                bmp.UnlockBits(d);
                var codec = Array.Find(ImageCodecInfo.GetImageEncoders(), e => e.FormatID == ImageFormat.Jpeg.Guid);
                var ep = new EncoderParameters(1);
                ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality);
                bmp.Save(s, codec, ep);
            }
            ISource.lastError = 0;
            return 1;
        }
    }

    public static class Proc
    {
        public static void IS3VerticalFlipImage(IntPtr pixels, uint rowBytes, uint height)
        {
            int n = (int)rowBytes, h = (int)height;
            byte[] a = new byte[n], b = new byte[n];
            for (int y = 0; y < h / 2; y++)
            {
                IntPtr top = pixels + y * n, bottom = pixels + (h - 1 - y) * n;
                Marshal.Copy(top, a, 0, n); Marshal.Copy(bottom, b, 0, n);
                Marshal.Copy(b, 0, top, n); Marshal.Copy(a, 0, bottom, n);
            }
        }

        // Swaps the first and third byte of each 3-byte pixel. Rows too short for 3 bytes a
        // pixel hold no colour and are left alone.
        public static void IS3RGBToBGR(IntPtr pixels, uint width, uint height, uint rowBytes)
        {
            if (rowBytes < width * 3) return;
            byte[] row = new byte[rowBytes];
            for (int y = 0; y < (int)height; y++)
            {
                IntPtr p = pixels + y * (int)rowBytes;
                Marshal.Copy(p, row, 0, row.Length);
                for (int x = 0; x < (int)width && x * 3 + 2 < row.Length; x++) { byte t = row[x * 3]; row[x * 3] = row[x * 3 + 2]; row[x * 3 + 2] = t; }
                Marshal.Copy(row, 0, p, row.Length);
            }
        }
    }
}
