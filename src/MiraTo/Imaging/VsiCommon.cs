/*
 * Declares VSImaging.dll exports for allocating, converting, querying and freeing DIBs and
 * image-data blocks, plus gray conversion and pixel copying. VsImageData uses them in pairs. An
 * image-data block comes from VsiAllocImageData, VsiAllocImageDataEx or VsiDibToImageData and is
 * released with VsiFreeImageData. The header from VsiAllocDibHeaderFromImageData is released with
 * VsiFreeDibHeader, and the data from VsiGetDibData with VsiFreeDibData. The image-data functions
 * set SetLastError=true, so Marshal.GetLastWin32Error can be read after them.
 */
using System;
using System.Runtime.InteropServices;

namespace MiraTo.Imaging
{
	public class VsiCommon
	{
		[ DllImport( "VSImaging.dll", CallingConvention=CallingConvention.StdCall ) ]
		public static extern IntPtr	VsiFindDIBBits(IntPtr	pSrcDIBHdr);

		[ DllImport( "VSImaging.dll", CallingConvention=CallingConvention.StdCall ) ]
		public static extern IntPtr	VsiAllocDIB(int nWidth, int nHeight, int nPixelFormat);

		[ DllImport( "VSImaging.dll", CallingConvention=CallingConvention.StdCall ) ]
		public static extern IntPtr	VsiAllocDIBEx(int nWidth, int nHeight, int nPixelFormat, int nMemMode);

		[ DllImport( "VSImaging.dll", CallingConvention=CallingConvention.StdCall ) ]
		public static extern IntPtr	VsiAllocColorDIB(int width, int height, int type);

		[ DllImport( "VSImaging.dll", CallingConvention=CallingConvention.StdCall ) ]
		public static extern int VsiFreeDIB(IntPtr	hDIB);

		/// <summary>
		/// VsImageData treats a zero return as failure and throws ArgumentNullException.
		/// </summary>
		[ DllImport( "VSImaging.dll", CallingConvention=CallingConvention.StdCall, SetLastError=true ) ]
		public static extern	IntPtr	VsiAllocImageData(int nWidth, int nHeight, PixelFormat format);

		/// <summary>
		/// Adds an origin and a memory mode to the plain allocator; VsImageData passes
		/// MemMode.PointerMode.
		/// </summary>
		[ DllImport( "VSImaging.dll", CallingConvention=CallingConvention.StdCall, SetLastError=true )]
		public static extern	IntPtr	VsiAllocImageDataEx(int nWidth, int nHeight, PixelFormat format, Origin origin, MemMode memmode);
		
		[ DllImport( "VSImaging.dll", CallingConvention=CallingConvention.StdCall, SetLastError=true ) ]
		public static extern	IntPtr	VsiFreeImageData(IntPtr pImageData);

		[ DllImport( "VSImaging.dll", CallingConvention=CallingConvention.StdCall, SetLastError=true ) ]
		public static extern	IntPtr	VsiFreeImageDataHeader(IntPtr pImageData);

		[ DllImport( "VSImaging.dll", CallingConvention=CallingConvention.StdCall, SetLastError=true ) ]
		public static extern	IntPtr	VsiDibToImageData( IntPtr pDIB );

		[ DllImport( "VSImaging.dll", CallingConvention=CallingConvention.StdCall, SetLastError=true ) ]
		public static extern	IntPtr	VsiAllocDibHeaderFromImageData(IntPtr pImageData);
		
		[ DllImport( "VSImaging.dll", CallingConvention=CallingConvention.StdCall, SetLastError=true ) ]
		public static extern	IntPtr	VsiFreeDibHeader( IntPtr pDibHeader );

		[ DllImport( "VSImaging.dll", CallingConvention=CallingConvention.StdCall, SetLastError=true ) ]
		public static extern	IntPtr	VsiAllocDibDataFromImageData(	IntPtr pImageData, int rangeMin, int rangeMax);

		[ DllImport( "VSImaging.dll", CallingConvention=CallingConvention.StdCall, SetLastError=true ) ]
		public static extern	int	VsiFreeDibData(IntPtr pData);

		/// <summary>
		/// VsImageData treats the result as a global memory handle: it locks the handle to draw and
		/// releases it with VsiFreeDibData.
		/// </summary>
		[ DllImport( "VSImaging.dll", CallingConvention=CallingConvention.StdCall, SetLastError=true ) ]
		public static extern	IntPtr	VsiGetDibData(IntPtr pImageData);

		[ DllImport( "VSImaging.dll", CallingConvention=CallingConvention.StdCall, SetLastError=true ) ]
		public static extern	IntPtr	VsiAlphaBlend(	IntPtr pBottomImageData, IntPtr pTopImageData, 
													VsiPoint topOnBottom, int destinationMode, int color);

		/// <summary>
		/// Returns four values through ref parameters, which C# requires callers to initialize
		/// before the call.
		/// </summary>
		[ DllImport( "VSImaging.dll", CallingConvention=CallingConvention.StdCall ) ]
		public static extern int VsiGetDIBProperty(	IntPtr hSrcDIB, ref int nWidth, ref int nHeight, 
													ref int nBitCount, ref int nDIBWidthBytes);
		/// <summary>
		/// VsiProcessing declares the same export with the same signature.
		/// </summary>
		[ DllImport( "VSImaging.dll", CallingConvention=CallingConvention.StdCall ) ]
		public static extern int VsiTransformRGBtoGray(IntPtr pSrcImage, IntPtr pDstImage);

		/// <summary>
		/// VsImageData.Copy calls this with a destination allocated at the same size and pixel
		/// format as the source.
		/// </summary>
		[ DllImport( "VSImaging.dll", CallingConvention=CallingConvention.StdCall ) ]
		public static extern int VsiCopyImageData(IntPtr pSrcImage, IntPtr pDstImage);
	}
}
