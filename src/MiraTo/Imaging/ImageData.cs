using System;
using System.Runtime.InteropServices;

namespace MiraTo.Imaging
{
	/// <summary>
	/// Pixel layouts of VSImaging.dll image data. The values are the native ones.
	/// </summary>
	public enum PixelFormat : int
	{
		Pixel8bppGrayscale	= 1,
		Pixel24bppBgr		= 2,
		Pixel32bppGrayscale	= 3,
	}

	/// <summary>
	/// Where row 0 of the pixel data lies. BottomLeft is the DIB layout.
	/// </summary>
	public enum Origin : int
	{
		TopLeft		= 0,
		BottomLeft	= 1,
	}

	public enum MemMode : int
	{
		PointerMode	= 0,
	}

	/// <summary>
	/// Header of a native image-data block, as VsiAllocImageData returns it.
	/// </summary>
	[ StructLayout(LayoutKind.Sequential) ]
	public struct ImageData
	{
		public int			Width;
		public int			Height;
		public int			BytesPerPixel;
		public int			Stride;
		public int			Origin;
		public PixelFormat	PixelFormat;
		public IntPtr		Scan0;
	}

	[ StructLayout(LayoutKind.Sequential) ]
	public struct VsiPoint
	{
		public int X;
		public int Y;
	}

	[ StructLayout(LayoutKind.Sequential) ]
	public struct VsiRect
	{
		public int Left;
		public int Top;
		public int Right;
		public int Bottom;
	}
}
