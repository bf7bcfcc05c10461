/*
 * Declares the kernel32 global-memory functions and their allocation flags; VsImageData locks a
 * DIB data handle with GlobalLock before drawing and unlocks it afterward.
 */
using System;
using System.Runtime.InteropServices;

namespace MiraTo.Imaging
{
	public class Kernel32
	{
		public Kernel32()
		{
		}

		[ DllImport ("kernel32.dll", SetLastError=true) ]
		public static extern IntPtr GlobalLock(IntPtr hMem);

		[ DllImport("kernel32.dll", SetLastError = true) ]
		public static extern int GlobalUnlock(IntPtr pMem);

		[ DllImport("kernel32.dll", SetLastError = true) ]
		public static extern IntPtr GlobalAlloc(enumAllocFlags AllocFlags, uint byteCount);

		[ DllImport("kernel32.dll", SetLastError = true) ]
		public static extern IntPtr GlobalFree(IntPtr pMem);

		/// <summary>
		/// The combined flags are unions of the others: GHND is GMEM_MOVEABLE|GMEM_ZEROINIT (2|0x40
		/// = 0x42), and GPTR is GMEM_FIXED|GMEM_ZEROINIT (0|0x40 = 0x40).
		/// </summary>
		[ Flags ]
		public enum enumAllocFlags : int
		{
			GMEM_FIXED		= 0,
			GMEM_MOVEABLE	= 2,
			GMEM_ZEROINIT	= 0x40,
			GHND			= 0x42,
			GPTR			= 0x40,
		}
	}
}
