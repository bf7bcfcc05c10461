/*
 * A modal dialog that saves one of two images from a segmentation run, or hands a binary image to
 * another application without writing a file. The constructor keeps the display and segmentation
 * images and restores the last choices and window bounds from an XML profile in the startup
 * folder. On OK, buttonOk_Click reads the radio buttons and stores the profile. When a file is
 * needed it asks for a path and format, then calls DoProcessing, which converts a copy of the
 * chosen image and writes it through the IS3 native calls. The form ends with OK only when
 * DoProcessing returns true.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using MiraTo.Imaging;
using MiraTo.Imaging.Processing;
using IS3;


namespace MiraTo.Imaging.Processing
{
	/// <summary>
	/// Summary description for FormSaveFile.
	/// </summary>
	public class FormSaveFile : System.Windows.Forms.Form
	{
		private System.Windows.Forms.GroupBox groupImageType;
		private System.Windows.Forms.Button buttonOk;
		private System.Windows.Forms.Button buttonCancel;
		private System.Windows.Forms.RadioButton radioTypeDisplay;
		private System.Windows.Forms.RadioButton radioTypeBinary;
		private System.Windows.Forms.RadioButton radioTypeWinROOF;
		private System.Windows.Forms.SaveFileDialog saveFileDialog;

		/// <summary>
		/// The "SaveSeg" section holds the save choices and the "Dialog" section holds the window
		/// bounds, and every instance uses the same file.
		/// </summary>
		private MiraTo.Profile.Profile _profile;

		/// <summary>
		/// This is state shared by the dialog's methods: LoadParameter fills it, GetDialogItem and
		/// buttonOk_Click update it, and DoProcessing reads FileType, FormatType and FilePath from
		/// it.
		/// </summary>
		private ParamSaveImageSegmentation _saveParam = new ParamSaveImageSegmentation();

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
        /// <summary>
        /// DoProcessing flips and converts only the objects returned by Copy() on these fields,
        /// never the fields themselves.
        /// </summary>
        private VsImageData displayImage = null;
        private VsImageData segmentationImage = null;

		public FormSaveFile( VsImageData src, VsImageData display, VsImageData segmentation )
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

            displayImage = display;
            segmentationImage = segmentation;

			_profile = new MiraTo.Profile.Xml( Application.StartupPath + "\\ProfileSaveSeg.xml" );

			// This must follow InitializeComponent, which sets Location and ClientSize from
			// resources and would otherwise overwrite the restored bounds.
			LoadParameter();

		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(FormSaveFile));
			this.groupImageType = new System.Windows.Forms.GroupBox();
			this.radioTypeWinROOF = new System.Windows.Forms.RadioButton();
			this.radioTypeBinary = new System.Windows.Forms.RadioButton();
			this.radioTypeDisplay = new System.Windows.Forms.RadioButton();
			this.buttonOk = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.saveFileDialog = new System.Windows.Forms.SaveFileDialog();
			this.groupImageType.SuspendLayout();
			this.SuspendLayout();
			//
			// groupImageType
			//
			this.groupImageType.AccessibleDescription = resources.GetString("groupImageType.AccessibleDescription");
			this.groupImageType.AccessibleName = resources.GetString("groupImageType.AccessibleName");
			this.groupImageType.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("groupImageType.Anchor")));
			this.groupImageType.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("groupImageType.BackgroundImage")));
			this.groupImageType.Controls.Add(this.radioTypeWinROOF);
			this.groupImageType.Controls.Add(this.radioTypeBinary);
			this.groupImageType.Controls.Add(this.radioTypeDisplay);
			this.groupImageType.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("groupImageType.Dock")));
			this.groupImageType.Enabled = ((bool)(resources.GetObject("groupImageType.Enabled")));
			this.groupImageType.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.groupImageType.Font = ((System.Drawing.Font)(resources.GetObject("groupImageType.Font")));
			this.groupImageType.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("groupImageType.ImeMode")));
			this.groupImageType.Location = ((System.Drawing.Point)(resources.GetObject("groupImageType.Location")));
			this.groupImageType.Name = "groupImageType";
			this.groupImageType.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("groupImageType.RightToLeft")));
			this.groupImageType.Size = ((System.Drawing.Size)(resources.GetObject("groupImageType.Size")));
			this.groupImageType.TabIndex = ((int)(resources.GetObject("groupImageType.TabIndex")));
			this.groupImageType.TabStop = false;
			this.groupImageType.Text = resources.GetString("groupImageType.Text");
			this.groupImageType.Visible = ((bool)(resources.GetObject("groupImageType.Visible")));
			//
			// radioTypeWinROOF
			//
			this.radioTypeWinROOF.AccessibleDescription = resources.GetString("radioTypeWinROOF.AccessibleDescription");
			this.radioTypeWinROOF.AccessibleName = resources.GetString("radioTypeWinROOF.AccessibleName");
			this.radioTypeWinROOF.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("radioTypeWinROOF.Anchor")));
			this.radioTypeWinROOF.Appearance = ((System.Windows.Forms.Appearance)(resources.GetObject("radioTypeWinROOF.Appearance")));
			this.radioTypeWinROOF.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("radioTypeWinROOF.BackgroundImage")));
			this.radioTypeWinROOF.CheckAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("radioTypeWinROOF.CheckAlign")));
			this.radioTypeWinROOF.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("radioTypeWinROOF.Dock")));
			this.radioTypeWinROOF.Enabled = ((bool)(resources.GetObject("radioTypeWinROOF.Enabled")));
			this.radioTypeWinROOF.FlatStyle = ((System.Windows.Forms.FlatStyle)(resources.GetObject("radioTypeWinROOF.FlatStyle")));
			this.radioTypeWinROOF.Font = ((System.Drawing.Font)(resources.GetObject("radioTypeWinROOF.Font")));
			this.radioTypeWinROOF.Image = ((System.Drawing.Image)(resources.GetObject("radioTypeWinROOF.Image")));
			this.radioTypeWinROOF.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("radioTypeWinROOF.ImageAlign")));
			this.radioTypeWinROOF.ImageIndex = ((int)(resources.GetObject("radioTypeWinROOF.ImageIndex")));
			this.radioTypeWinROOF.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("radioTypeWinROOF.ImeMode")));
			this.radioTypeWinROOF.Location = ((System.Drawing.Point)(resources.GetObject("radioTypeWinROOF.Location")));
			this.radioTypeWinROOF.Name = "radioTypeWinROOF";
			this.radioTypeWinROOF.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("radioTypeWinROOF.RightToLeft")));
			this.radioTypeWinROOF.Size = ((System.Drawing.Size)(resources.GetObject("radioTypeWinROOF.Size")));
			this.radioTypeWinROOF.TabIndex = ((int)(resources.GetObject("radioTypeWinROOF.TabIndex")));
			this.radioTypeWinROOF.Text = resources.GetString("radioTypeWinROOF.Text");
			this.radioTypeWinROOF.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("radioTypeWinROOF.TextAlign")));
			this.radioTypeWinROOF.Visible = ((bool)(resources.GetObject("radioTypeWinROOF.Visible")));
			//
			// radioTypeBinary
			//
			this.radioTypeBinary.AccessibleDescription = resources.GetString("radioTypeBinary.AccessibleDescription");
			this.radioTypeBinary.AccessibleName = resources.GetString("radioTypeBinary.AccessibleName");
			this.radioTypeBinary.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("radioTypeBinary.Anchor")));
			this.radioTypeBinary.Appearance = ((System.Windows.Forms.Appearance)(resources.GetObject("radioTypeBinary.Appearance")));
			this.radioTypeBinary.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("radioTypeBinary.BackgroundImage")));
			this.radioTypeBinary.CheckAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("radioTypeBinary.CheckAlign")));
			this.radioTypeBinary.Checked = true;
			this.radioTypeBinary.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("radioTypeBinary.Dock")));
			this.radioTypeBinary.Enabled = ((bool)(resources.GetObject("radioTypeBinary.Enabled")));
			this.radioTypeBinary.FlatStyle = ((System.Windows.Forms.FlatStyle)(resources.GetObject("radioTypeBinary.FlatStyle")));
			this.radioTypeBinary.Font = ((System.Drawing.Font)(resources.GetObject("radioTypeBinary.Font")));
			this.radioTypeBinary.Image = ((System.Drawing.Image)(resources.GetObject("radioTypeBinary.Image")));
			this.radioTypeBinary.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("radioTypeBinary.ImageAlign")));
			this.radioTypeBinary.ImageIndex = ((int)(resources.GetObject("radioTypeBinary.ImageIndex")));
			this.radioTypeBinary.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("radioTypeBinary.ImeMode")));
			this.radioTypeBinary.Location = ((System.Drawing.Point)(resources.GetObject("radioTypeBinary.Location")));
			this.radioTypeBinary.Name = "radioTypeBinary";
			this.radioTypeBinary.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("radioTypeBinary.RightToLeft")));
			this.radioTypeBinary.Size = ((System.Drawing.Size)(resources.GetObject("radioTypeBinary.Size")));
			this.radioTypeBinary.TabIndex = ((int)(resources.GetObject("radioTypeBinary.TabIndex")));
			this.radioTypeBinary.TabStop = true;
			this.radioTypeBinary.Text = resources.GetString("radioTypeBinary.Text");
			this.radioTypeBinary.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("radioTypeBinary.TextAlign")));
			this.radioTypeBinary.Visible = ((bool)(resources.GetObject("radioTypeBinary.Visible")));
			//
			// radioTypeDisplay
			//
			this.radioTypeDisplay.AccessibleDescription = resources.GetString("radioTypeDisplay.AccessibleDescription");
			this.radioTypeDisplay.AccessibleName = resources.GetString("radioTypeDisplay.AccessibleName");
			this.radioTypeDisplay.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("radioTypeDisplay.Anchor")));
			this.radioTypeDisplay.Appearance = ((System.Windows.Forms.Appearance)(resources.GetObject("radioTypeDisplay.Appearance")));
			this.radioTypeDisplay.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("radioTypeDisplay.BackgroundImage")));
			this.radioTypeDisplay.CheckAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("radioTypeDisplay.CheckAlign")));
			this.radioTypeDisplay.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("radioTypeDisplay.Dock")));
			this.radioTypeDisplay.Enabled = ((bool)(resources.GetObject("radioTypeDisplay.Enabled")));
			this.radioTypeDisplay.FlatStyle = ((System.Windows.Forms.FlatStyle)(resources.GetObject("radioTypeDisplay.FlatStyle")));
			this.radioTypeDisplay.Font = ((System.Drawing.Font)(resources.GetObject("radioTypeDisplay.Font")));
			this.radioTypeDisplay.Image = ((System.Drawing.Image)(resources.GetObject("radioTypeDisplay.Image")));
			this.radioTypeDisplay.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("radioTypeDisplay.ImageAlign")));
			this.radioTypeDisplay.ImageIndex = ((int)(resources.GetObject("radioTypeDisplay.ImageIndex")));
			this.radioTypeDisplay.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("radioTypeDisplay.ImeMode")));
			this.radioTypeDisplay.Location = ((System.Drawing.Point)(resources.GetObject("radioTypeDisplay.Location")));
			this.radioTypeDisplay.Name = "radioTypeDisplay";
			this.radioTypeDisplay.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("radioTypeDisplay.RightToLeft")));
			this.radioTypeDisplay.Size = ((System.Drawing.Size)(resources.GetObject("radioTypeDisplay.Size")));
			this.radioTypeDisplay.TabIndex = ((int)(resources.GetObject("radioTypeDisplay.TabIndex")));
			this.radioTypeDisplay.Text = resources.GetString("radioTypeDisplay.Text");
			this.radioTypeDisplay.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("radioTypeDisplay.TextAlign")));
			this.radioTypeDisplay.Visible = ((bool)(resources.GetObject("radioTypeDisplay.Visible")));
			//
			// buttonOk
			//
			this.buttonOk.AccessibleDescription = resources.GetString("buttonOk.AccessibleDescription");
			this.buttonOk.AccessibleName = resources.GetString("buttonOk.AccessibleName");
			this.buttonOk.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("buttonOk.Anchor")));
			this.buttonOk.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("buttonOk.BackgroundImage")));
			this.buttonOk.DialogResult = System.Windows.Forms.DialogResult.None;
			this.buttonOk.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("buttonOk.Dock")));
			this.buttonOk.Enabled = ((bool)(resources.GetObject("buttonOk.Enabled")));
			this.buttonOk.FlatStyle = ((System.Windows.Forms.FlatStyle)(resources.GetObject("buttonOk.FlatStyle")));
			this.buttonOk.Font = ((System.Drawing.Font)(resources.GetObject("buttonOk.Font")));
			this.buttonOk.Image = ((System.Drawing.Image)(resources.GetObject("buttonOk.Image")));
			this.buttonOk.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("buttonOk.ImageAlign")));
			this.buttonOk.ImageIndex = ((int)(resources.GetObject("buttonOk.ImageIndex")));
			this.buttonOk.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("buttonOk.ImeMode")));
			this.buttonOk.Location = ((System.Drawing.Point)(resources.GetObject("buttonOk.Location")));
			this.buttonOk.Name = "buttonOk";
			this.buttonOk.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("buttonOk.RightToLeft")));
			this.buttonOk.Size = ((System.Drawing.Size)(resources.GetObject("buttonOk.Size")));
			this.buttonOk.TabIndex = ((int)(resources.GetObject("buttonOk.TabIndex")));
			this.buttonOk.Text = resources.GetString("buttonOk.Text");
			this.buttonOk.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("buttonOk.TextAlign")));
			this.buttonOk.Visible = ((bool)(resources.GetObject("buttonOk.Visible")));
			this.buttonOk.Click += new System.EventHandler(this.buttonOk_Click);
			//
			// buttonCancel
			//
			this.buttonCancel.AccessibleDescription = resources.GetString("buttonCancel.AccessibleDescription");
			this.buttonCancel.AccessibleName = resources.GetString("buttonCancel.AccessibleName");
			this.buttonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("buttonCancel.Anchor")));
			this.buttonCancel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("buttonCancel.BackgroundImage")));
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("buttonCancel.Dock")));
			this.buttonCancel.Enabled = ((bool)(resources.GetObject("buttonCancel.Enabled")));
			this.buttonCancel.FlatStyle = ((System.Windows.Forms.FlatStyle)(resources.GetObject("buttonCancel.FlatStyle")));
			this.buttonCancel.Font = ((System.Drawing.Font)(resources.GetObject("buttonCancel.Font")));
			this.buttonCancel.Image = ((System.Drawing.Image)(resources.GetObject("buttonCancel.Image")));
			this.buttonCancel.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("buttonCancel.ImageAlign")));
			this.buttonCancel.ImageIndex = ((int)(resources.GetObject("buttonCancel.ImageIndex")));
			this.buttonCancel.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("buttonCancel.ImeMode")));
			this.buttonCancel.Location = ((System.Drawing.Point)(resources.GetObject("buttonCancel.Location")));
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("buttonCancel.RightToLeft")));
			this.buttonCancel.Size = ((System.Drawing.Size)(resources.GetObject("buttonCancel.Size")));
			this.buttonCancel.TabIndex = ((int)(resources.GetObject("buttonCancel.TabIndex")));
			this.buttonCancel.Text = resources.GetString("buttonCancel.Text");
			this.buttonCancel.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("buttonCancel.TextAlign")));
			this.buttonCancel.Visible = ((bool)(resources.GetObject("buttonCancel.Visible")));
			//
			// saveFileDialog
			//
			this.saveFileDialog.Filter = resources.GetString("saveFileDialog.Filter");
			this.saveFileDialog.Title = resources.GetString("saveFileDialog.Title");
			//
			// FormSaveFile
			//
			this.AcceptButton = this.buttonOk;
			this.AccessibleDescription = resources.GetString("$this.AccessibleDescription");
			this.AccessibleName = resources.GetString("$this.AccessibleName");
			this.AutoScaleBaseSize = ((System.Drawing.Size)(resources.GetObject("$this.AutoScaleBaseSize")));
			this.AutoScroll = ((bool)(resources.GetObject("$this.AutoScroll")));
			this.AutoScrollMargin = ((System.Drawing.Size)(resources.GetObject("$this.AutoScrollMargin")));
			this.AutoScrollMinSize = ((System.Drawing.Size)(resources.GetObject("$this.AutoScrollMinSize")));
			this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
			this.CancelButton = this.buttonCancel;
			this.ClientSize = ((System.Drawing.Size)(resources.GetObject("$this.ClientSize")));
			this.Controls.Add(this.buttonCancel);
			this.Controls.Add(this.buttonOk);
			this.Controls.Add(this.groupImageType);
			this.Enabled = ((bool)(resources.GetObject("$this.Enabled")));
			this.Font = ((System.Drawing.Font)(resources.GetObject("$this.Font")));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("$this.ImeMode")));
			this.Location = ((System.Drawing.Point)(resources.GetObject("$this.Location")));
			this.MaximizeBox = false;
			this.MaximumSize = ((System.Drawing.Size)(resources.GetObject("$this.MaximumSize")));
			this.MinimizeBox = false;
			this.MinimumSize = ((System.Drawing.Size)(resources.GetObject("$this.MinimumSize")));
			this.Name = "FormSaveFile";
			this.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("$this.RightToLeft")));
			this.StartPosition = ((System.Windows.Forms.FormStartPosition)(resources.GetObject("$this.StartPosition")));
			this.Text = resources.GetString("$this.Text");
			this.Load += new System.EventHandler(this.FormSaveFile_Load);
			this.groupImageType.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion

		/// <summary>
		/// Writes or sends the image chosen by _saveParam.FileType and returns false if nothing
		/// could be written. FileType 0 saves the display image, 1 saves the binary image, and 2
		/// hands the binary image over without any file. A FileType outside 0 to 2 writes nothing
		/// and still returns true.
		/// </summary>
		public bool DoProcessing()
		{
			// This only picks which field is copied; each branch writes from its copy.
			VsImageData saveImage = null;

			// FileType 2 writes no file, so it is the only type allowed an empty path. A cancelled
			// file dialog leaves the path empty, which stops types 0 and 1 here.
			if( _saveParam.FilePath.Equals("") 
				&& _saveParam.FileType != 2 )
			{
				return false;
			}

			// Both images are required whatever the type, even though each type uses only one of
			// them.
			if( this.displayImage == null
				|| this.segmentationImage == null )
				return false;

			// 保存処理
			unsafe
			{
				// 保存タイプは「元画像」と「分割結果」のどちらか
				if( _saveParam.FileType == 0 )
				{
					saveImage = this.displayImage;

					using( VsImageData dest = saveImage.Copy() )
					{
						// ファイルをオープンする。
						IntPtr file = Source.IS3OpenFileDest( _saveParam.FilePath, false );
						// The open counts as failed if the library reports an error or the handle
						// is zero, and the close call runs in both cases before returning false.
						if( (int)ISource.IS3GetLastError() != 0
							|| file == IntPtr.Zero )
						{
							Source.IS3CloseDest(file);
							return false;
						}

						// The flip and channel swap change dest, not displayImage, so the image on
						// screen keeps its orientation and channel order.
						Proc.IS3VerticalFlipImage( dest.Scan0, (uint)dest.WidthBytes, (uint)dest.Height );
						Proc.IS3RGBToBGR( dest.Scan0, (uint)dest.Width, (uint)dest.Height, (uint)dest.WidthBytes );
			
						// Tiff,Bmp,Jpegの書出しオプション。
						DPIStruct dpiStruct = new DPIStruct();

						// Bmpの場合、パレットをグレーに設定する。
						if( _saveParam.FormatType == 0 )
						{
							// カラーの場合は、パレットは必要なし
							if( dest.PixelFormat == PixelFormat.Pixel8bppGrayscale )
							{
								int bit = 8;

								// 2^8 gives 256 palette entries of 4 bytes each, so 1024 bytes.
								// Entry i becomes (i, i, i, 0), a grey ramp. GMEM_ZEROINIT leaves
								// the fourth byte zero.
								int nPaletteNum = (int)(System.Math.Pow( 2, bit ));
								IntPtr palette = Kernel32.GlobalAlloc( Kernel32.enumAllocFlags.GMEM_ZEROINIT, (uint)(4*nPaletteNum) );
								byte *p = (byte*)palette.ToPointer();
								for( int i=0; i<nPaletteNum; i++ )
								{
									p[0] = p[1] = p[2] = (byte)i;
									p += 4;
								}

								// The bit depth is BytesPerPixel*8, so an 8bpp grayscale image is
								// written with 8 bits per pixel and the 256-entry palette.
								IS3.Write.IS3WriteBMP( file, dest.Scan0, (uint)dest.Width, (uint)dest.Height, (uint)(dest.BytesPerPixel*8), (uint)nPaletteNum, palette, ref dpiStruct, 0 );
								// The palette is freed straight after the write, so its memory is
								// needed only for the duration of this call.
								Kernel32.GlobalFree( palette );
							}
							else
							{
								// Colour images pass a palette count of 0 and a zero pointer
								// instead of a palette.
								IS3.Write.IS3WriteBMP( file, dest.Scan0, (uint)dest.Width, (uint)dest.Height, (uint)(dest.BytesPerPixel*8), 0, IntPtr.Zero, ref dpiStruct, 0 );
							}
						}
						else if( _saveParam.FormatType == 1 )
						{                              
							// The JPEG branch writes from the same flipped, channel-swapped copy
							// as the BMP branch.
							IS3.Write.IS3WriteJPG( file, dest.Scan0, (uint)dest.Width, (uint)dest.Height, 90, (uint)(dest.BytesPerPixel*8), ref dpiStruct, 0 );
						}

						// A FormatType other than 0 or 1 still opens and closes the file but
						// writes no image.
						Source.IS3CloseDest(file);
					}
				}
				else if( _saveParam.FileType == 1 )
				{
					saveImage = this.segmentationImage;

					using( VsImageData overlay2Bin = saveImage.Copy() )
					{
						// The conversion reads segmentationImage and fills overlay2Bin, so the
						// written pixels come from the converted copy, not from the overlay
						// itself.
						int ret = MiraTo.Imaging.VsiProcessing.VsiWatershedOverlayToBinary
							( segmentationImage.ImageData, overlay2Bin.ImageData );

						// A zero result shows a message and writes nothing.
						if(ret == 0){
							// Returning false here leaves DialogResult unset, so the form stays
							// open after the message.
							MessageBox.Show( "error" );
							return false;
						}

						// ファイルをオープンする。
						IntPtr file = Source.IS3OpenFileDest( _saveParam.FilePath, false );
						if( (int)ISource.IS3GetLastError() != 0
							|| file == IntPtr.Zero )
						{
							Source.IS3CloseDest(file);
							return false;
						}

						// Unlike the display image, this path has no RGB-to-BGR swap, and it
						// always writes a BMP with the 256-entry grey palette.
						Proc.IS3VerticalFlipImage( overlay2Bin.Scan0, (uint)overlay2Bin.WidthBytes, (uint)overlay2Bin.Height );
			
						// Tiff,Bmp,Jpegの書出しオプション。
						DPIStruct dpiStruct = new DPIStruct();

						int bit = 8;

						int nPaletteNum = (int)(System.Math.Pow( 2, bit ));
						IntPtr palette = Kernel32.GlobalAlloc( Kernel32.enumAllocFlags.GMEM_ZEROINIT, (uint)(4*nPaletteNum) );
						byte *p = (byte*)palette.ToPointer();
						for( int i=0; i<nPaletteNum; i++ )
						{
							p[0] = p[1] = p[2] = (byte)i;
							p += 4;
						}

						// The palette always has 256 entries, while the bit depth follows the
						// copy's BytesPerPixel.
						IS3.Write.IS3WriteBMP( file, overlay2Bin.Scan0, (uint)overlay2Bin.Width, (uint)overlay2Bin.Height, (uint)(overlay2Bin.BytesPerPixel*8), (uint)nPaletteNum, palette, ref dpiStruct, 0 );
						Kernel32.GlobalFree( palette );
						Source.IS3CloseDest(file);
					
					}
				}
				else if( _saveParam.FileType == 2 )
				{
					saveImage = this.segmentationImage;

					using( VsImageData overlay2Bin = saveImage.Copy() )
					{
						// This is the same conversion as FileType 1; only the destination of the
						// result differs.
						int ret = MiraTo.Imaging.VsiProcessing.VsiWatershedOverlayToBinary
							( segmentationImage.ImageData, overlay2Bin.ImageData );

						if(ret == 0){
							MessageBox.Show( "error" );
							return false;
						}
				
						// No file path is used here, and the method returns true after the
						// hand-over.
						Utility.VsiSendImageToWinROOF( overlay2Bin.ImageData );
					}
				}
			}

			// Reached after any branch finishes, and also when FileType matches none of 0, 1 or 2.
			return true;
		}

		/// <summary>
		/// If no radio button is checked, FileType keeps its previous value.
		/// </summary>
		internal void GetDialogItem()
		{
			// The three buttons share groupImageType, so WinForms keeps at most one of them
			// checked and the first match decides.
			if( radioTypeDisplay.Checked )
				this._saveParam.FileType = 0;
			else if( radioTypeBinary.Checked )
				this._saveParam.FileType = 1;
			else if( radioTypeWinROOF.Checked )
				this._saveParam.FileType = 2;

			return;
		}

		/// <summary>
		/// An unknown FileType leaves the designer default, so radioTypeBinary stays checked.
		/// </summary>
		internal void UpdateDialogItem()
		{
			// Checking one button in the group unchecks the others, so no explicit clearing is
			// needed.
			if( this._saveParam.FileType == 0 )
				this.radioTypeDisplay.Checked = true;
			else if( this._saveParam.FileType == 1 )
				this.radioTypeBinary.Checked = true;
			else if( this._saveParam.FileType == 2 )
				this.radioTypeWinROOF.Checked = true;

			return;
		}

		/// <summary>
		/// LoadParameter reads back the same section and key names, so renaming a key on only one
		/// side loses the stored value.
		/// </summary>
		internal void SaveParameter()
		{
			_profile.SetValue( "SaveSeg", "FileType",       _saveParam.FileType );
			_profile.SetValue( "SaveSeg", "FormatType",     _saveParam.FormatType );
			_profile.SetValue( "SaveSeg", "FilePath",       _saveParam.FilePath );
			_profile.SetValue( "Dialog",  "Left",           this.Left );
			_profile.SetValue( "Dialog",  "Top",            this.Top );
			_profile.SetValue( "Dialog",  "Width",          this.Width );
			_profile.SetValue( "Dialog",  "Height",         this.Height );
		}

		internal void LoadParameter()
		{
			_saveParam.FileType			= _profile.GetValue( "SaveSeg", "FileType", 0 );
			_saveParam.FormatType		= _profile.GetValue( "SaveSeg", "FormatType", 0 );
			_saveParam.FilePath			= _profile.GetValue( "SaveSeg", "FilePath", "" );
			// Whether Left and Top take effect also depends on the StartPosition loaded from
			// resources.
			Left             = _profile.GetValue( "Dialog",  "Left",          100 );
			Top              = _profile.GetValue( "Dialog",  "Top",           100 );
			// The defaults apply when the profile file or key is absent.
			Width            = _profile.GetValue( "Dialog",  "Width",         352 );
			Height           = _profile.GetValue( "Dialog",  "Height",		     192 );
		}

		private void buttonOk_Click(object sender, System.EventArgs e)
		{
			// This runs first so that SaveParameter stores the FileType the user just chose.
			GetDialogItem();
			// This runs before the file dialog, so the stored FilePath and FormatType are those of
			// the previous save. Only FileType is current.
			SaveParameter();
			
			string filePath = "";
			int formatType = 0;

			// Handing the image to another application needs no file, so the save dialog is
			// skipped and filePath stays empty.
			if(this.radioTypeWinROOF.Checked == false)
			{
				// Binary output is always written as a BMP, so only the BMP filter is offered. The
				// display image may be saved as BMP or JPEG.
				if( _saveParam.FileType == 1 )
				{
					saveFileDialog.Filter = FileDialogUtil.BmpFilter;
				}
				else
				{
					saveFileDialog.Filter = FileDialogUtil.ImageFileFilters;
				}
				
				// Cancelling leaves filePath empty, so DoProcessing returns false for types 0 and
				// 1 and the form stays open for another try.
				if( this.saveFileDialog.ShowDialog() == DialogResult.OK )
				{
					filePath = this.saveFileDialog.FileName;
					// FilterIndex is 1-based. 1 maps to BMP (0) and 2 to JPEG (1). Any other
					// index, or a cancelled dialog, leaves 0.
					switch(this.saveFileDialog.FilterIndex)
					{
					case 1:
						formatType = 0;
						break;
					case 2:
						formatType = 1;
						break;
					}
				}
			}
			// This reads the radio buttons again. They cannot change while the modal file dialog
			// is open, so it gives the same FileType as the first call.
			GetDialogItem();
			// The measuring-application path stores an empty path and format 0 here.
			this._saveParam.FilePath = filePath;
			this._saveParam.FormatType = formatType;

			// The dialog closes with OK only once something is saved.
			if( DoProcessing() )
				this.DialogResult = DialogResult.OK;
		}

		private void FormSaveFile_Load(object sender, System.EventArgs e)
		{
			// Load runs after the constructor's LoadParameter, so the radio buttons show the
			// stored FileType when the form first appears.
			UpdateDialogItem();
		}

	}
}
