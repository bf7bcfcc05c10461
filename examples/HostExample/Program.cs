using System;
using System.Windows.Forms;
using MiraTo.Imaging;
using MiraTo.Imaging.Processing;

namespace HostExample
{
	/// <summary>
	/// The host program's part: open an image, run the edge-link filter, segment the filter image,
	/// then save or hand over the result.  HostExample.exe IMAGE
	/// </summary>
	internal static class Program
	{
		[STAThread]
		static int Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.Error.WriteLine("usage: HostExample IMAGE");
				return 2;
			}
			Application.EnableVisualStyles();
			using (VsImageData src = VsImageData.FromFile(args[0]))
			{
				if (src == null)
				{
					Console.Error.WriteLine("cannot open " + args[0]);
					return 1;
				}
				using (VsImageData filter = new VsImageData(src.Width, src.Height, PixelFormat.Pixel8bppGrayscale))
				using (VsImageData segmentation = new VsImageData(src.Width, src.Height, PixelFormat.Pixel32bppGrayscale))
				{
					using (FormEdgeLink f = new FormEdgeLink(src, filter))
						if (f.ShowDialog() != DialogResult.OK) return 0;
					using (FormSegmentation f = new FormSegmentation(src, filter, segmentation))
						if (f.ShowDialog() != DialogResult.OK) return 0;
					using (FormSaveFile f = new FormSaveFile(src, src, segmentation))
						f.ShowDialog();
				}
			}
			return 0;
		}
	}
}
