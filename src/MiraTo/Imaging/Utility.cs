/*
 * Declares two VSImaging.dll exports, one taking an image-data pointer and one a DIB handle, and
 * adds a helper that reads a native image-data block into the managed ImageData struct.
 */
using System;
using System.Runtime.InteropServices;

namespace MiraTo.Imaging
{
	public class Utility
	{
		[ DllImport( "VSImaging.dll", CallingConvention=CallingConvention.StdCall ) ]
		public static extern int	VsiSendImageToWinROOF(IntPtr pImageData);
		
		[ DllImport( "VSImaging.dll", CallingConvention=CallingConvention.StdCall ) ]
		public static extern int	VsiSendDibToWinROOF(IntPtr hDIB);
		
		/// <summary>
		/// Marshal.PtrToStructure builds a new managed value, so later changes to the native block
		/// are not reflected in the result.
		/// </summary>
		public static ImageData MarshalPtrToImageData(IntPtr pImageData)
		{
			return ((ImageData)Marshal.PtrToStructure(pImageData, typeof(ImageData)));
		}
	}
}
