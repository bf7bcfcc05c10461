/*
 * Mirrors the Windows bitmap header structures, GDI enumerations and constants, and gdi32.dll
 * entry points so managed code can draw native bitmaps. VsImageData.StretchDIBits is one caller:
 * it passes a DIB header pointer and a pixel pointer directly to StretchDIBits, with
 * DIB_RGB_COLORS and the SRCCOPY raster operation. The struct declarations use sequential layout
 * with Pack=1 so each field sits at the byte offset GDI expects. RGB builds the integer color
 * value taken by CreatePen and CreateSolidBrush.
 */
using System;
using System.Runtime.InteropServices;


namespace MiraTo.Imaging
{
	/// <summary>
	/// GDI32 API Declarations
	/// </summary>
	public class GDI32
	{
		/// <summary>
		/// Pack=1 puts bfSize directly after the two-byte bfType, so the struct is 14 bytes
		/// (2+4+2+2+4) with no padding.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack=1)]
		public struct BITMAPFILEHEADER 
		{
			public ushort bfType;  
			public uint bfSize; 
			public ushort bfReserved1; 
			public ushort bfReserved2; 
			/// <summary>
			/// Byte offset from the start of the file to the first pixel byte.
			/// </summary>
			public uint bfOffBits; 
		}

		[StructLayout(LayoutKind.Sequential, Pack=1)]
		public struct BITMAPINFOHEADER
		{
			/// <summary>
			/// Size of this header in bytes, 40 for this field set (4+4+4+2+2+4+4+4+4+4+4).
			/// </summary>
			public uint biSize; 
			public int biWidth; 
			/// <summary>
			/// Under GDI rules a positive height means rows are stored bottom-up, and a negative
			/// height means top-down.
			/// </summary>
			public int biHeight; 
			public ushort biPlanes; 
			public ushort biBitCount;
			public uint biCompression; 
			public uint biSizeImage; 
			public int biXPelsPerMeter; 
			public int biYPelsPerMeter; 
			public uint biClrUsed; 
			public uint biClrImportant; 

			/// <summary>
			/// Value for biCompression meaning uncompressed pixel data.
			/// </summary>
			public const int BI_RGB = 0;
		}

		[StructLayout(LayoutKind.Sequential, Pack=1)]
		public struct BITMAPINFO
		{
			public BITMAPINFOHEADER bmiHeader; 
			public int[] bmiColors; 
		}

		public enum PenStyles : int
		{
			PS_SOLID = 0,
			PS_DASH = 1,
			PS_DOT = 2,
			PS_DASHDOT = 3,
			PS_DASHDOTDOT = 4
		}

		/// <summary>
		/// Raster operation codes for the RasterOp argument of BitBlt and the dwRop argument of
		/// StretchDIBits; SRCCOPY copies source pixels unchanged.
		/// </summary>
		public enum RasterOperations:int
		{   SRCCOPY =		0x00CC0020,
			SRCPAINT =		0x00EE0086,
			SRCAND =		0x008800C6,
			SRCINVERT =		0x00660046,
			SRCERASE =		0x00440328,
			NOTSRCCOPY =	0x00330008,
			NOTSRCERASE =	0x001100A6,
			MERGECOPY =		0x00C000CA,
			MERGEPAINT =	0x00BB0226,
			PATCOPY =		0x00F00021,
			PATPAINT =		0x00FB0A09,
			PATINVERT =		0x005A0049,
			DSTINVERT =		0x00550009,
			BLACKNESS =		0x00000042,
			WHITENESS =		0x00FF0062,
		}

		/// <summary>
		/// Values after BLACKONWHITE count up from 1: WHITEONBLACK is 2, COLORONCOLOR is 3,
		/// HALFTONE is 4, so MAXSTRETCHBLTMODE has the same value as HALFTONE.
		/// </summary>
		public enum StretchMode:int
		{
			BLACKONWHITE	= 1,
			WHITEONBLACK,
			COLORONCOLOR,
			HALFTONE,
			MAXSTRETCHBLTMODE = 4,
		}

		/// <summary>
		/// The color table holds RGB values.
		/// </summary>
		public const int DIB_RGB_COLORS			= 0;
		/// <summary>
		/// With this value, color table entries are indices into the currently selected palette
		/// rather than RGB values.
		/// </summary>
		public const int DIB_PAL_COLORS			= 1;
		public const int NULL_BRUSH				= 5;
		/// <summary>
		/// R2_XORPEN and BLACK_PEN are both 7 but are not interchangeable: the first is a SetROP2
		/// drawing mode, the second a GetStockObject index.
		/// </summary>
		public const int R2_XORPEN				= 7;
		public const int BLACK_PEN				= 7;
		/// <summary>
		/// Same value as RasterOperations.SRCCOPY, given as a plain int.
		/// </summary>
		public const int SRCCOPY				= 0x00cc0020;

		[ DllImport( "gdi32.dll", CallingConvention=CallingConvention.StdCall ) ]
		public static extern IntPtr	DeleteDC(IntPtr hDc);
		[ DllImport( "gdi32.dll", CallingConvention=CallingConvention.StdCall ) ]
		public static extern IntPtr DeleteObject(IntPtr hDc);
		[ DllImport( "gdi32.dll", CallingConvention=CallingConvention.StdCall ) ]
		public static extern bool BitBlt(IntPtr hdcDest,int xDest,int yDest,int wDest,int hDest,IntPtr hdcSource,int xSrc,int ySrc,int RasterOp);
		[ DllImport( "gdi32.dll", CallingConvention=CallingConvention.StdCall ) ]
		public static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int nWidth, int nHeight);
		[ DllImport( "gdi32.dll", CallingConvention=CallingConvention.StdCall ) ]
		public static extern IntPtr CreateCompatibleDC(IntPtr hdc);
		[ DllImport( "gdi32.dll", CallingConvention=CallingConvention.StdCall ) ]
		public static extern IntPtr SelectObject(IntPtr hdc, IntPtr bmp);
		/// <summary>
		/// Returns the number of scan lines copied, or 0 on failure; iUsage takes DIB_RGB_COLORS or
		/// DIB_PAL_COLORS.
		/// </summary>
		[ DllImport( "gdi32.dll", CallingConvention=CallingConvention.StdCall ) ]
		public static extern int StretchDIBits(IntPtr hdc,
			int XDest,            // x-coord of destination upper-left corner
			int YDest,            // y-coord of destination upper-left corner
			int nDestWidth,       // width of destination rectangle
			int nDestHeight,      // height of destination rectangle
			int XSrc,             // x-coord of source upper-left corner
			int YSrc,             // y-coord of source upper-left corner
			int nSrcWidth,        // width of source rectangle
			int nSrcHeight,       // height of source rectangle
			IntPtr lpBits,        // bitmap bits
			IntPtr lpBitsInfo,    // bitmap data
			uint iUsage,      // usage options
			uint dwRop        // raster operation code
			);

		[DllImport( "gdi32.dll", CallingConvention=CallingConvention.StdCall)]
		public static extern int SetStretchBltMode(IntPtr hdc, int iStretchMode); 

		[DllImport( "gdi32.dll", CallingConvention=CallingConvention.StdCall)]
		public static extern int CreateSolidBrush(int crColor); 

		[DllImport( "gdi32", CallingConvention=CallingConvention.StdCall)]
		public static extern int Rectangle(	IntPtr hDC, int X1, int Y1, int X2, int Y2); 

		[DllImport( "gdi32.dll", CallingConvention=CallingConvention.StdCall)]
		public static extern int SetROP2(IntPtr hdc, int enDrawMode); 

		[DllImport( "gdi32.dll", CallingConvention=CallingConvention.StdCall)]
		public static extern IntPtr CreatePen(PenStyles enPenStyle, int nWidth, int crColor); 

		[DllImport( "gdi32.dll", CallingConvention=CallingConvention.StdCall)]
		public static extern  IntPtr GetStockObject(int brStyle); 

		/// <summary>
		/// Packs the components into the 0x00BBGGRR layout with red in the low byte, so
		/// RGB(255,0,0) is 0x0000FF and RGB(0,0,255) is 0xFF0000. Components are not masked:
		/// RGB(256,0,0) gives 0x100, which reads as green 1.
		/// </summary>
		public static int RGB(int R, int G, int B)
		{
			return R | (G<<8) | (B<<16);
		}
	}
}
