/*
 * Loads an image file when the form opens and shows it in a preview panel. It also builds a
 * grayscale image of the same size, and a button opens a segmentation dialog with both images. The
 * two image fields are set only in the Load handler, so the button relies on that handler having
 * run first.
 */
using IS3;

using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data;

namespace MiraTo.Imaging.Processing
{
	public class FormDummy : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button buttonGrainAnalysis;
		private MiraTo.Imaging.PreviewPanel previewPanel;
		private System.ComponentModel.Container components = null;
		

		VsImageData srcImage=null;
		/// <summary>
		/// Created in the Load handler with the source's width and height in 32-bit grayscale.
		/// </summary>
		VsImageData segmentationImage=null;
		

		public FormDummy()
		{
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();
		}

		/// <summary>
		/// 使用されているリソースに後処理を実行します。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Managed components are released only on an explicit Dispose, not from the finalizer.
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// アプリケーションのメイン エントリ ポイントです。
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.EnableVisualStyles();
			Application.DoEvents();
			Application.Run(new FormDummy());
		}

		#region Windows フォーム デザイナで生成されたコード 
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(FormDummy));
            this.buttonGrainAnalysis = new System.Windows.Forms.Button();
            this.previewPanel = new MiraTo.Imaging.PreviewPanel();
            this.SuspendLayout();
            // 
            // buttonGrainAnalysis
            // 
            this.buttonGrainAnalysis.AccessibleDescription = resources.GetString("buttonGrainAnalysis.AccessibleDescription");
            this.buttonGrainAnalysis.AccessibleName = resources.GetString("buttonGrainAnalysis.AccessibleName");
            this.buttonGrainAnalysis.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("buttonGrainAnalysis.Anchor")));
            this.buttonGrainAnalysis.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("buttonGrainAnalysis.BackgroundImage")));
            this.buttonGrainAnalysis.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("buttonGrainAnalysis.Dock")));
            this.buttonGrainAnalysis.Enabled = ((bool)(resources.GetObject("buttonGrainAnalysis.Enabled")));
            this.buttonGrainAnalysis.FlatStyle = ((System.Windows.Forms.FlatStyle)(resources.GetObject("buttonGrainAnalysis.FlatStyle")));
            this.buttonGrainAnalysis.Font = ((System.Drawing.Font)(resources.GetObject("buttonGrainAnalysis.Font")));
            this.buttonGrainAnalysis.Image = ((System.Drawing.Image)(resources.GetObject("buttonGrainAnalysis.Image")));
            this.buttonGrainAnalysis.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("buttonGrainAnalysis.ImageAlign")));
            this.buttonGrainAnalysis.ImageIndex = ((int)(resources.GetObject("buttonGrainAnalysis.ImageIndex")));
            this.buttonGrainAnalysis.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("buttonGrainAnalysis.ImeMode")));
            this.buttonGrainAnalysis.Location = ((System.Drawing.Point)(resources.GetObject("buttonGrainAnalysis.Location")));
            this.buttonGrainAnalysis.Name = "buttonGrainAnalysis";
            this.buttonGrainAnalysis.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("buttonGrainAnalysis.RightToLeft")));
            this.buttonGrainAnalysis.Size = ((System.Drawing.Size)(resources.GetObject("buttonGrainAnalysis.Size")));
            this.buttonGrainAnalysis.TabIndex = ((int)(resources.GetObject("buttonGrainAnalysis.TabIndex")));
            this.buttonGrainAnalysis.Text = resources.GetString("buttonGrainAnalysis.Text");
            this.buttonGrainAnalysis.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("buttonGrainAnalysis.TextAlign")));
            this.buttonGrainAnalysis.Visible = ((bool)(resources.GetObject("buttonGrainAnalysis.Visible")));
            this.buttonGrainAnalysis.Click += new System.EventHandler(this.buttonGrainAnalysis_Click);
            // 
            // previewPanel
            // 
            this.previewPanel.AccessibleDescription = resources.GetString("previewPanel.AccessibleDescription");
            this.previewPanel.AccessibleName = resources.GetString("previewPanel.AccessibleName");
            this.previewPanel.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("previewPanel.Anchor")));
            this.previewPanel.AutoScroll = ((bool)(resources.GetObject("previewPanel.AutoScroll")));
            this.previewPanel.AutoScrollMargin = ((System.Drawing.Size)(resources.GetObject("previewPanel.AutoScrollMargin")));
            this.previewPanel.AutoScrollMinSize = ((System.Drawing.Size)(resources.GetObject("previewPanel.AutoScrollMinSize")));
            this.previewPanel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("previewPanel.BackgroundImage")));
            this.previewPanel.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("previewPanel.Dock")));
            this.previewPanel.Enabled = ((bool)(resources.GetObject("previewPanel.Enabled")));
            this.previewPanel.Font = ((System.Drawing.Font)(resources.GetObject("previewPanel.Font")));
            this.previewPanel.ImageData = null;
            this.previewPanel.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("previewPanel.ImeMode")));
            this.previewPanel.Location = ((System.Drawing.Point)(resources.GetObject("previewPanel.Location")));
            this.previewPanel.Name = "previewPanel";
            this.previewPanel.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("previewPanel.RightToLeft")));
            this.previewPanel.Size = ((System.Drawing.Size)(resources.GetObject("previewPanel.Size")));
            this.previewPanel.TabIndex = ((int)(resources.GetObject("previewPanel.TabIndex")));
            this.previewPanel.Visible = ((bool)(resources.GetObject("previewPanel.Visible")));
            this.previewPanel.Zoom = 1;
            // 
            // FormDummy
            // 
            this.AccessibleDescription = resources.GetString("$this.AccessibleDescription");
            this.AccessibleName = resources.GetString("$this.AccessibleName");
            this.AutoScaleBaseSize = ((System.Drawing.Size)(resources.GetObject("$this.AutoScaleBaseSize")));
            this.AutoScroll = ((bool)(resources.GetObject("$this.AutoScroll")));
            this.AutoScrollMargin = ((System.Drawing.Size)(resources.GetObject("$this.AutoScrollMargin")));
            this.AutoScrollMinSize = ((System.Drawing.Size)(resources.GetObject("$this.AutoScrollMinSize")));
            this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
            this.ClientSize = ((System.Drawing.Size)(resources.GetObject("$this.ClientSize")));
            this.Controls.Add(this.previewPanel);
            this.Controls.Add(this.buttonGrainAnalysis);
            this.Enabled = ((bool)(resources.GetObject("$this.Enabled")));
            this.Font = ((System.Drawing.Font)(resources.GetObject("$this.Font")));
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("$this.ImeMode")));
            this.Location = ((System.Drawing.Point)(resources.GetObject("$this.Location")));
            this.MaximumSize = ((System.Drawing.Size)(resources.GetObject("$this.MaximumSize")));
            this.MinimumSize = ((System.Drawing.Size)(resources.GetObject("$this.MinimumSize")));
            this.Name = "FormDummy";
            this.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("$this.RightToLeft")));
            this.StartPosition = ((System.Windows.Forms.FormStartPosition)(resources.GetObject("$this.StartPosition")));
            this.Text = resources.GetString("$this.Text");
            this.Load += new System.EventHandler(this.FormDummy_Load);
            this.ResumeLayout(false);

		}
		#endregion


		private void FormDummy_Load(object sender, System.EventArgs e)
		{
            // Called at the start of the Load handler, before any image is read.
            ISource.IS3Initialize("{00000000-0000-0000-0000-000000000000}");

			// The relative path resolves against the current working directory.
			srcImage =VsImageData.FromFile("Grain3.jpg");

			if(srcImage!=null)
			{
				// Sized from the source so both images share width and height; created only when
				// the load returned an image.
				segmentationImage=new VsImageData(srcImage.Width,srcImage.Height,PixelFormat.Pixel32bppGrayscale);
			}


			// On a failed load the preview is left without an image.
			if(srcImage==null || segmentationImage==null)
			{
				return;
			}

			// ImageData is assigned before UpdateImage is called, so the panel works from the
			// loaded source.
			previewPanel.ImageData=srcImage;
			previewPanel.UpdateImage();
		}

		private void buttonGrainAnalysis_Click(object sender, System.EventArgs e)
		{
			// The source image is passed as both of the first two arguments. The using block
			// disposes the dialog once ShowDialog returns.
			using(FormSegmentation f=new FormSegmentation(srcImage,srcImage,segmentationImage))
				f.ShowDialog();
		}
	}
}
