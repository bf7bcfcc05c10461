/*
 * Wraps a native image-data block and the DIB header and DIB data derived from it, for drawing to
 * a device context through GDI. Every constructor goes through Attach, which takes ownership of
 * the block, builds the DIB views and caches a managed snapshot of its fields. Width, Height,
 * BitCount and similar properties read from that snapshot. Dispose releases the three native
 * pointers and zeroes each one.
 */
using System;
using IS3;

namespace MiraTo.Imaging
{
	/// <summary>
	/// Owns a native image-data block and the DIB header and DIB data derived from it; Dispose
	/// releases all three.
	/// </summary>
	public class VsImageData : IDisposable 
	{
		/// <summary>
		/// Runs once, before the type is first used, so the IS3 library is initialized before
		/// FromFile opens any source.
		/// </summary>
		static VsImageData()
		{
			ISource.IS3Initialize("YOUR_IS3_LICENSE_KEY");
		}

		/// <summary>
		/// Returns null when the file cannot be opened as a source. Otherwise the source is closed
		/// as soon as its DIB is read, and the DIB is converted into a new image-data block that
		/// the result owns.
		/// </summary>
		public static VsImageData FromFile(string strFileName)
		{
			VsImageData imageData = null;
			IntPtr source = Source.IS3OpenFileSource(strFileName);
			IntPtr pbmi = IntPtr.Zero;
			if (source != IntPtr.Zero)
			{
				pbmi = Read.IS3ReadImageToDIB(source);
				Source.IS3CloseSource(source);

				IntPtr pImageData = VsiCommon.VsiDibToImageData(pbmi);
				imageData = new VsImageData(pImageData);
			}
			return imageData;
		}		

		/// <summary>
		/// bitmapInfoHeader and hDIB always hold the same pointer; Dispose frees it once, through
		/// bitmapInfoHeader.
		/// </summary>
		private IntPtr	imageData			= IntPtr.Zero;
		private IntPtr	hDIB				= IntPtr.Zero;
		private IntPtr	bitmapInfoHeader	= IntPtr.Zero;
		private IntPtr	bitmapData			= IntPtr.Zero;
		private ImageData data;

		/// <summary>
		/// Takes ownership of pImageData, which Dispose later frees with VsiFreeImageData.
		/// </summary>
		public VsImageData(IntPtr pImageData)
		{
			Attach(pImageData);
		}

		public VsImageData (System.Drawing.Size s, PixelFormat format) 
			: this (s.Width, s.Height, format)
		{}

		public VsImageData (int iWidth, int iHeight, PixelFormat format)
		{
			IntPtr pImageData = VsiCommon.VsiAllocImageData(iWidth, iHeight, format);
			Attach(pImageData);
		}

		public VsImageData(int iWidth, int iHeight, PixelFormat format, Origin org)
		{
			IntPtr pImageData = VsiCommon.VsiAllocImageDataEx(iWidth, iHeight, format, org, MemMode.PointerMode);
			Attach(pImageData);
		}


		public IntPtr HDIB { get { return hDIB; }}

		public IntPtr BitmapInfoHeader { get { return bitmapInfoHeader; }}

		public IntPtr ImageData { get { return imageData; } }

		public int Width { get { return data.Width; }}

		public int Height { get { return data.Height; }}

		public System.Drawing.Size Size { get { return new System.Drawing.Size(Width, Height); }}

		/// <summary>
		/// Derived from bytes per pixel: 3 bytes gives 24 bits.
		/// </summary>
		public int BitCount { get { return data.BytesPerPixel * 8; }}

		public int WidthBytes { get { return data.Stride; }}

		public int BytesPerPixel { get { return data.BytesPerPixel; }}

		public Origin Origin { get { return (Origin)data.Origin; }}

		public PixelFormat PixelFormat { get { return data.PixelFormat; }}

		public IntPtr Scan0 { get { return data.Scan0; }}

		/// <summary>
		/// The header, the DIB data and the image data are freed in that order. Each pointer is
		/// zeroed after it is freed, so a second call does nothing. The cached snapshot is not
		/// cleared, so Width and Height still report the old values.
		/// </summary>
		public void Dispose()
		{
			if (bitmapInfoHeader != IntPtr.Zero)
			{
				VsiCommon.VsiFreeDibHeader(bitmapInfoHeader);
				bitmapInfoHeader = IntPtr.Zero;
				hDIB = IntPtr.Zero;
			}
			if (bitmapData != IntPtr.Zero)
			{
				VsiCommon.VsiFreeDibData(bitmapData);
				bitmapData = IntPtr.Zero;
			}
			if (imageData != IntPtr.Zero)
			{
				VsiCommon.VsiFreeImageData(imageData);
				imageData = IntPtr.Zero;
			}
		}

		public void StretchDIBits(IntPtr hDC, int destLeft, int destTop, int destWidth, int destHeight, int srcLeft, int srcTop, int srcWidth, int srcHeight)
		{
			IntPtr pData = IntPtr.Zero;

			try
			{
				// bitmapData is treated as a global memory handle, and drawing needs the pointer
				// that locking returns.
				pData = Kernel32.GlobalLock(bitmapData);
				// Source coordinates are in image pixels and scale to
				// the destination rectangle.
				GDI32.StretchDIBits(	hDC, destLeft, destTop, destWidth, destHeight, 
										srcLeft, srcTop, srcWidth, srcHeight, 
										pData, bitmapInfoHeader, GDI32.DIB_RGB_COLORS, 
										(uint)GDI32.RasterOperations.SRCCOPY);					
			}
			finally
			{
				// Unlocks only when the lock succeeded, and does so in finally so the handle is
				// not left locked if the GDI call throws.
				if (pData != IntPtr.Zero)
				{
					Kernel32.GlobalUnlock(bitmapData);
				}
			}
		}

		/// <summary>
		/// Uses the constructor without an origin argument, so the clone has the same size and
		/// pixel format and its origin comes from VsiAllocImageData. VsiCopyImageData then copies
		/// the pixels.
		/// </summary>
		public VsImageData Copy()
		{
			ImageData src = Utility.MarshalPtrToImageData(ImageData);
			VsImageData clone = new VsImageData(Size, src.PixelFormat);
			VsiCommon.VsiCopyImageData(imageData, clone.imageData);

			return clone;
		}


		#region Private Methods

		private void Attach(IntPtr pImageData)
		{
			// Frees whatever was attached before, so attaching again does not keep the earlier
			// native blocks.
			Dispose();

			imageData = pImageData;
			// On a zero pointer the earlier blocks are already freed, so the object is left empty
			// when the exception is thrown.
			if (imageData == IntPtr.Zero)
				throw new ArgumentNullException();

			bitmapInfoHeader = VsiCommon.VsiAllocDibHeaderFromImageData(imageData);
			hDIB = bitmapInfoHeader;
			bitmapData = VsiCommon.VsiGetDibData(imageData);
			// The snapshot is taken once, here; the size and format properties reflect the block
			// as it was at attach time.
			data = Utility.MarshalPtrToImageData(pImageData);		
		}

		#endregion
	}
}
