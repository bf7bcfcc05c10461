/*
 * Exposes one entry point, IKFileLoad from Ik6File.dll, whose string arguments are marshaled with
 * the default ANSI character set.
 */
using System.Runtime.InteropServices;
using System.Drawing;

namespace MiraTo.Imaging
{
	/// <summary>
	/// Image decoding Kit
	/// </summary>
   internal class ImageKIT
	{
		[ DllImport( "Ik6File.dll", EntryPoint="IKFileLoad", CallingConvention=CallingConvention.StdCall ) ]
		public static extern int IKFileLoad(	string strFileName, int nPage, int nWidth, int nHeight,
												int nUsrProc, string strCaption, string strMessage, 
												string strButton);
	}
}
