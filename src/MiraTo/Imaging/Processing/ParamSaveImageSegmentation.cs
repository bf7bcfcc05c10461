namespace MiraTo.Imaging.Processing
{
	/// <summary>
	/// What FormSaveFile writes. FileType: 0 display image, 1 segmentation as binary BMP, 2 hand
	/// the segmentation to the host. FormatType: 0 BMP, 1 JPEG.
	/// </summary>
	public class ParamSaveImageSegmentation
	{
		public int		FileType	= 0;
		public int		FormatType	= 0;
		public string	FilePath	= "";
	}
}
