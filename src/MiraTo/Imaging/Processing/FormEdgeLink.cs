/*
 * A dialog form that edits edge-link parameters, previews their effect on a source image and, on
 * OK, writes the result into a destination image. The constructor loads stored parameters and
 * window geometry from an XML profile in the executable's directory, then copies them into the
 * controls. Without both images it works as a parameter-only dialog and never processes.
 * GetDialogItem builds a fresh parameter object from the controls; Preview and OK both pass one
 * through UpdatePreview to EdgeLink. OK skips a second run when the controls still match the last
 * preview, then saves parameters and geometry back to the profile.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using MiraTo;
using MiraTo.Profile;

namespace MiraTo.Imaging.Processing
{
	/// <summary>
	/// FormEdgeLink の概要の説明です。
	/// </summary>
	public class FormEdgeLink : System.Windows.Forms.Form
	{
        /// <summary>
        /// Section under which every edge-link value is read and written, so LoadParameter and
        /// SaveParameter must use the same name.
        /// </summary>
        private const string ELINK_SECTION = "Elink";

        /// <summary>
        /// Defaults handed to FormProfiler.LoadParameter for the window's left, top, width and
        /// height.
        /// </summary>
        private const int DEF_LEFT      = 100;
        private const int DEF_TOP       = 100;
        private const int DEF_WIDTH     = 1000;
        private const int DEF_HEIGHT    = 700;

        private System.Windows.Forms.Panel panelParameter;
		private System.Windows.Forms.Button buttonCancel;
		private System.Windows.Forms.Button buttonOK;
		private System.Windows.Forms.GroupBox groupType;
		private System.Windows.Forms.RadioButton rdoBorderIsBright;
		private System.Windows.Forms.RadioButton rdoBorderIsDark;
		private System.Windows.Forms.GroupBox groupBlockSize;
		private System.Windows.Forms.NumericUpDown numericBlockSize;
		private System.Windows.Forms.GroupBox groupRepeat;
		private System.Windows.Forms.NumericUpDown numericRepeat;
		private System.Windows.Forms.Label labelRepeat;
		private System.Windows.Forms.Button buttonPreview;
		private System.Windows.Forms.GroupBox groupDisplay;
		private System.Windows.Forms.CheckBox checkDispSource;
		private System.Windows.Forms.Label labelWeak;
		private System.Windows.Forms.Label labelStrong;
		private System.Windows.Forms.Label labelEdge;
		/// <summary>
		/// The slider and numericEdgeStrength both span 0 to 255. The numeric box is read-only, so
		/// its text cannot be typed and only its arrows or the slider change it.
		/// </summary>
		private System.Windows.Forms.TrackBar trackEdgeStrength;
		private System.Windows.Forms.NumericUpDown numericEdgeStrength;
		private PreviewPanel  previewPanel;

        private Profile.Profile _profile;
        /// <summary>
        /// Both images stay null in parameter-only mode. Every preview and processing run reads
        /// srcImage and overwrites destImage, and the caller supplies both.
        /// </summary>
        private VsImageData srcImage = null;
        private VsImageData destImage = null;

		/// <summary>
		/// 必要なデザイナ変数です。
		/// </summary>
		private System.ComponentModel.Container components = null;


        /// <summary>
        /// Holds the parameters that were loaded, set through Parameter, or accepted on OK.
        /// SaveParameter writes these, and the public DoProcessing uses them.
        /// </summary>
        private ElinkParameter _elinkParameter = null;
        /// <summary>
        /// Holds the parameters of the last successful preview. It is null if no preview ran or the
        /// last one failed, and buttonOK_Click compares the controls against it.
        /// </summary>
        private ElinkParameter _previewParameter = null;

		#region コンストラクタ

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="src">加工元</param>
		/// <param name="dest">加工先</param>
		public FormEdgeLink(VsImageData src, VsImageData dest)
		{
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();

			//
            // プロファイル読み込み
			//
            _profile = new MiraTo.Profile.Xml(Application.StartupPath + @"\ProfileElink.xml");
            // Must run before UpdateDialogItem, which reads _elinkParameter. It also restores the
            // saved window position and size.
            LoadParameter();

            // This runs before the image check, so both modes start with the stored settings in
            // the controls.
            UpdateDialogItem(_elinkParameter);

            // Without images, the form shrinks to the parameter panel and preview is disabled.
            // This overrides the size restored by LoadParameter.
            if ((src == null) || (dest == null))
            {
                this.Width  = panelParameter.Width + 20;
                this.Height = panelParameter.Height +50;
                srcImage = null;
                destImage = null;
                // OK stays usable so the caller can still read the chosen values through
                // Parameter, and buttonOK_Click then skips processing because srcImage is null.
                buttonOK.Enabled = true;
                buttonPreview.Enabled = false;
                return;
            }

			srcImage  = src;
			destImage = dest;

			// The preview opens on the unprocessed source, not on destImage.
			previewPanel.ImageData = srcImage;
			previewPanel.UpdateImage();
		}

		#endregion


		#region プロパティ

		/// <summary>
		/// パラメータプロパティ
		/// </summary>
        public ElinkParameter Parameter
        {
            // After OK this returns either the object read from the controls or, when the controls
            // matched the last preview, the preview's object.
            get { return _elinkParameter; }
            set { 
                _elinkParameter = value;
                // A null value is stored, but the controls keep their current state.
                if (_elinkParameter != null)
                {
                    UpdateDialogItem(_elinkParameter);
                }
            }
        }

        #endregion

        #region メソッド

		/// <summary>
		/// 使用されているリソースに後処理を実行します。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// components is null unless the designer added components to it; the child controls
			// are released by base.Dispose.
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows フォーム デザイナで生成されたコード 
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を 
		/// コード エディタで変更しないでください。
		/// </summary>
        private void InitializeComponent()
        {
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(FormEdgeLink));
			this.panelParameter = new System.Windows.Forms.Panel();
			this.groupDisplay = new System.Windows.Forms.GroupBox();
			this.checkDispSource = new System.Windows.Forms.CheckBox();
			this.buttonPreview = new System.Windows.Forms.Button();
			this.groupRepeat = new System.Windows.Forms.GroupBox();
			this.labelEdge = new System.Windows.Forms.Label();
			this.numericEdgeStrength = new System.Windows.Forms.NumericUpDown();
			this.labelStrong = new System.Windows.Forms.Label();
			this.labelWeak = new System.Windows.Forms.Label();
			this.labelRepeat = new System.Windows.Forms.Label();
			this.numericRepeat = new System.Windows.Forms.NumericUpDown();
			this.trackEdgeStrength = new System.Windows.Forms.TrackBar();
			this.groupBlockSize = new System.Windows.Forms.GroupBox();
			this.numericBlockSize = new System.Windows.Forms.NumericUpDown();
			this.groupType = new System.Windows.Forms.GroupBox();
			this.rdoBorderIsBright = new System.Windows.Forms.RadioButton();
			this.rdoBorderIsDark = new System.Windows.Forms.RadioButton();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.buttonOK = new System.Windows.Forms.Button();
			this.previewPanel = new MiraTo.Imaging.PreviewPanel();
			this.panelParameter.SuspendLayout();
			this.groupDisplay.SuspendLayout();
			this.groupRepeat.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.numericEdgeStrength)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numericRepeat)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.trackEdgeStrength)).BeginInit();
			this.groupBlockSize.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.numericBlockSize)).BeginInit();
			this.groupType.SuspendLayout();
			this.SuspendLayout();
			// 
			// panelParameter
			// 
			this.panelParameter.AccessibleDescription = resources.GetString("panelParameter.AccessibleDescription");
			this.panelParameter.AccessibleName = resources.GetString("panelParameter.AccessibleName");
			this.panelParameter.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("panelParameter.Anchor")));
			this.panelParameter.AutoScroll = ((bool)(resources.GetObject("panelParameter.AutoScroll")));
			this.panelParameter.AutoScrollMargin = ((System.Drawing.Size)(resources.GetObject("panelParameter.AutoScrollMargin")));
			this.panelParameter.AutoScrollMinSize = ((System.Drawing.Size)(resources.GetObject("panelParameter.AutoScrollMinSize")));
			this.panelParameter.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("panelParameter.BackgroundImage")));
			this.panelParameter.Controls.Add(this.groupDisplay);
			this.panelParameter.Controls.Add(this.buttonPreview);
			this.panelParameter.Controls.Add(this.groupRepeat);
			this.panelParameter.Controls.Add(this.groupBlockSize);
			this.panelParameter.Controls.Add(this.groupType);
			this.panelParameter.Controls.Add(this.buttonCancel);
			this.panelParameter.Controls.Add(this.buttonOK);
			this.panelParameter.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("panelParameter.Dock")));
			this.panelParameter.Enabled = ((bool)(resources.GetObject("panelParameter.Enabled")));
			this.panelParameter.Font = ((System.Drawing.Font)(resources.GetObject("panelParameter.Font")));
			this.panelParameter.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("panelParameter.ImeMode")));
			this.panelParameter.Location = ((System.Drawing.Point)(resources.GetObject("panelParameter.Location")));
			this.panelParameter.Name = "panelParameter";
			this.panelParameter.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("panelParameter.RightToLeft")));
			this.panelParameter.Size = ((System.Drawing.Size)(resources.GetObject("panelParameter.Size")));
			this.panelParameter.TabIndex = ((int)(resources.GetObject("panelParameter.TabIndex")));
			this.panelParameter.Text = resources.GetString("panelParameter.Text");
			this.panelParameter.Visible = ((bool)(resources.GetObject("panelParameter.Visible")));
			// 
			// groupDisplay
			// 
			this.groupDisplay.AccessibleDescription = resources.GetString("groupDisplay.AccessibleDescription");
			this.groupDisplay.AccessibleName = resources.GetString("groupDisplay.AccessibleName");
			this.groupDisplay.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("groupDisplay.Anchor")));
			this.groupDisplay.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("groupDisplay.BackgroundImage")));
			this.groupDisplay.Controls.Add(this.checkDispSource);
			this.groupDisplay.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("groupDisplay.Dock")));
			this.groupDisplay.Enabled = ((bool)(resources.GetObject("groupDisplay.Enabled")));
			this.groupDisplay.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.groupDisplay.Font = ((System.Drawing.Font)(resources.GetObject("groupDisplay.Font")));
			this.groupDisplay.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("groupDisplay.ImeMode")));
			this.groupDisplay.Location = ((System.Drawing.Point)(resources.GetObject("groupDisplay.Location")));
			this.groupDisplay.Name = "groupDisplay";
			this.groupDisplay.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("groupDisplay.RightToLeft")));
			this.groupDisplay.Size = ((System.Drawing.Size)(resources.GetObject("groupDisplay.Size")));
			this.groupDisplay.TabIndex = ((int)(resources.GetObject("groupDisplay.TabIndex")));
			this.groupDisplay.TabStop = false;
			this.groupDisplay.Text = resources.GetString("groupDisplay.Text");
			this.groupDisplay.Visible = ((bool)(resources.GetObject("groupDisplay.Visible")));
			// 
			// checkDispSource
			// 
			this.checkDispSource.AccessibleDescription = resources.GetString("checkDispSource.AccessibleDescription");
			this.checkDispSource.AccessibleName = resources.GetString("checkDispSource.AccessibleName");
			this.checkDispSource.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("checkDispSource.Anchor")));
			this.checkDispSource.Appearance = ((System.Windows.Forms.Appearance)(resources.GetObject("checkDispSource.Appearance")));
			this.checkDispSource.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("checkDispSource.BackgroundImage")));
			this.checkDispSource.CheckAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("checkDispSource.CheckAlign")));
			this.checkDispSource.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("checkDispSource.Dock")));
			this.checkDispSource.Enabled = ((bool)(resources.GetObject("checkDispSource.Enabled")));
			this.checkDispSource.FlatStyle = ((System.Windows.Forms.FlatStyle)(resources.GetObject("checkDispSource.FlatStyle")));
			this.checkDispSource.Font = ((System.Drawing.Font)(resources.GetObject("checkDispSource.Font")));
			this.checkDispSource.Image = ((System.Drawing.Image)(resources.GetObject("checkDispSource.Image")));
			this.checkDispSource.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("checkDispSource.ImageAlign")));
			this.checkDispSource.ImageIndex = ((int)(resources.GetObject("checkDispSource.ImageIndex")));
			this.checkDispSource.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("checkDispSource.ImeMode")));
			this.checkDispSource.Location = ((System.Drawing.Point)(resources.GetObject("checkDispSource.Location")));
			this.checkDispSource.Name = "checkDispSource";
			this.checkDispSource.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("checkDispSource.RightToLeft")));
			this.checkDispSource.Size = ((System.Drawing.Size)(resources.GetObject("checkDispSource.Size")));
			this.checkDispSource.TabIndex = ((int)(resources.GetObject("checkDispSource.TabIndex")));
			this.checkDispSource.Text = resources.GetString("checkDispSource.Text");
			this.checkDispSource.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("checkDispSource.TextAlign")));
			this.checkDispSource.Visible = ((bool)(resources.GetObject("checkDispSource.Visible")));
			this.checkDispSource.CheckedChanged += new System.EventHandler(this.checkDispSource_CheckedChanged);
			// 
			// buttonPreview
			// 
			this.buttonPreview.AccessibleDescription = resources.GetString("buttonPreview.AccessibleDescription");
			this.buttonPreview.AccessibleName = resources.GetString("buttonPreview.AccessibleName");
			this.buttonPreview.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("buttonPreview.Anchor")));
			this.buttonPreview.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("buttonPreview.BackgroundImage")));
			this.buttonPreview.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("buttonPreview.Dock")));
			this.buttonPreview.Enabled = ((bool)(resources.GetObject("buttonPreview.Enabled")));
			this.buttonPreview.FlatStyle = ((System.Windows.Forms.FlatStyle)(resources.GetObject("buttonPreview.FlatStyle")));
			this.buttonPreview.Font = ((System.Drawing.Font)(resources.GetObject("buttonPreview.Font")));
			this.buttonPreview.Image = ((System.Drawing.Image)(resources.GetObject("buttonPreview.Image")));
			this.buttonPreview.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("buttonPreview.ImageAlign")));
			this.buttonPreview.ImageIndex = ((int)(resources.GetObject("buttonPreview.ImageIndex")));
			this.buttonPreview.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("buttonPreview.ImeMode")));
			this.buttonPreview.Location = ((System.Drawing.Point)(resources.GetObject("buttonPreview.Location")));
			this.buttonPreview.Name = "buttonPreview";
			this.buttonPreview.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("buttonPreview.RightToLeft")));
			this.buttonPreview.Size = ((System.Drawing.Size)(resources.GetObject("buttonPreview.Size")));
			this.buttonPreview.TabIndex = ((int)(resources.GetObject("buttonPreview.TabIndex")));
			this.buttonPreview.Text = resources.GetString("buttonPreview.Text");
			this.buttonPreview.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("buttonPreview.TextAlign")));
			this.buttonPreview.Visible = ((bool)(resources.GetObject("buttonPreview.Visible")));
			this.buttonPreview.Click += new System.EventHandler(this.buttonPreview_Click);
			// 
			// groupRepeat
			// 
			this.groupRepeat.AccessibleDescription = resources.GetString("groupRepeat.AccessibleDescription");
			this.groupRepeat.AccessibleName = resources.GetString("groupRepeat.AccessibleName");
			this.groupRepeat.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("groupRepeat.Anchor")));
			this.groupRepeat.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("groupRepeat.BackgroundImage")));
			this.groupRepeat.Controls.Add(this.labelEdge);
			this.groupRepeat.Controls.Add(this.numericEdgeStrength);
			this.groupRepeat.Controls.Add(this.labelStrong);
			this.groupRepeat.Controls.Add(this.labelWeak);
			this.groupRepeat.Controls.Add(this.labelRepeat);
			this.groupRepeat.Controls.Add(this.numericRepeat);
			this.groupRepeat.Controls.Add(this.trackEdgeStrength);
			this.groupRepeat.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("groupRepeat.Dock")));
			this.groupRepeat.Enabled = ((bool)(resources.GetObject("groupRepeat.Enabled")));
			this.groupRepeat.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.groupRepeat.Font = ((System.Drawing.Font)(resources.GetObject("groupRepeat.Font")));
			this.groupRepeat.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("groupRepeat.ImeMode")));
			this.groupRepeat.Location = ((System.Drawing.Point)(resources.GetObject("groupRepeat.Location")));
			this.groupRepeat.Name = "groupRepeat";
			this.groupRepeat.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("groupRepeat.RightToLeft")));
			this.groupRepeat.Size = ((System.Drawing.Size)(resources.GetObject("groupRepeat.Size")));
			this.groupRepeat.TabIndex = ((int)(resources.GetObject("groupRepeat.TabIndex")));
			this.groupRepeat.TabStop = false;
			this.groupRepeat.Text = resources.GetString("groupRepeat.Text");
			this.groupRepeat.Visible = ((bool)(resources.GetObject("groupRepeat.Visible")));
			// 
			// labelEdge
			// 
			this.labelEdge.AccessibleDescription = resources.GetString("labelEdge.AccessibleDescription");
			this.labelEdge.AccessibleName = resources.GetString("labelEdge.AccessibleName");
			this.labelEdge.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("labelEdge.Anchor")));
			this.labelEdge.AutoSize = ((bool)(resources.GetObject("labelEdge.AutoSize")));
			this.labelEdge.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("labelEdge.Dock")));
			this.labelEdge.Enabled = ((bool)(resources.GetObject("labelEdge.Enabled")));
			this.labelEdge.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.labelEdge.Font = ((System.Drawing.Font)(resources.GetObject("labelEdge.Font")));
			this.labelEdge.Image = ((System.Drawing.Image)(resources.GetObject("labelEdge.Image")));
			this.labelEdge.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("labelEdge.ImageAlign")));
			this.labelEdge.ImageIndex = ((int)(resources.GetObject("labelEdge.ImageIndex")));
			this.labelEdge.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("labelEdge.ImeMode")));
			this.labelEdge.Location = ((System.Drawing.Point)(resources.GetObject("labelEdge.Location")));
			this.labelEdge.Name = "labelEdge";
			this.labelEdge.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("labelEdge.RightToLeft")));
			this.labelEdge.Size = ((System.Drawing.Size)(resources.GetObject("labelEdge.Size")));
			this.labelEdge.TabIndex = ((int)(resources.GetObject("labelEdge.TabIndex")));
			this.labelEdge.Text = resources.GetString("labelEdge.Text");
			this.labelEdge.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("labelEdge.TextAlign")));
			this.labelEdge.Visible = ((bool)(resources.GetObject("labelEdge.Visible")));
			// 
			// numericEdgeStrength
			// 
			this.numericEdgeStrength.AccessibleDescription = resources.GetString("numericEdgeStrength.AccessibleDescription");
			this.numericEdgeStrength.AccessibleName = resources.GetString("numericEdgeStrength.AccessibleName");
			this.numericEdgeStrength.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("numericEdgeStrength.Anchor")));
			this.numericEdgeStrength.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("numericEdgeStrength.Dock")));
			this.numericEdgeStrength.Enabled = ((bool)(resources.GetObject("numericEdgeStrength.Enabled")));
			this.numericEdgeStrength.Font = ((System.Drawing.Font)(resources.GetObject("numericEdgeStrength.Font")));
			this.numericEdgeStrength.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("numericEdgeStrength.ImeMode")));
			this.numericEdgeStrength.Location = ((System.Drawing.Point)(resources.GetObject("numericEdgeStrength.Location")));
			this.numericEdgeStrength.Maximum = new System.Decimal(new int[] {
																				255,
																				0,
																				0,
																				0});
			this.numericEdgeStrength.Name = "numericEdgeStrength";
			this.numericEdgeStrength.ReadOnly = true;
			this.numericEdgeStrength.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("numericEdgeStrength.RightToLeft")));
			this.numericEdgeStrength.Size = ((System.Drawing.Size)(resources.GetObject("numericEdgeStrength.Size")));
			this.numericEdgeStrength.TabIndex = ((int)(resources.GetObject("numericEdgeStrength.TabIndex")));
			this.numericEdgeStrength.TextAlign = ((System.Windows.Forms.HorizontalAlignment)(resources.GetObject("numericEdgeStrength.TextAlign")));
			this.numericEdgeStrength.ThousandsSeparator = ((bool)(resources.GetObject("numericEdgeStrength.ThousandsSeparator")));
			this.numericEdgeStrength.UpDownAlign = ((System.Windows.Forms.LeftRightAlignment)(resources.GetObject("numericEdgeStrength.UpDownAlign")));
			this.numericEdgeStrength.Visible = ((bool)(resources.GetObject("numericEdgeStrength.Visible")));
			this.numericEdgeStrength.ValueChanged += new System.EventHandler(this.numericEdgeStrength_ValueChanged);
			// 
			// labelStrong
			// 
			this.labelStrong.AccessibleDescription = resources.GetString("labelStrong.AccessibleDescription");
			this.labelStrong.AccessibleName = resources.GetString("labelStrong.AccessibleName");
			this.labelStrong.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("labelStrong.Anchor")));
			this.labelStrong.AutoSize = ((bool)(resources.GetObject("labelStrong.AutoSize")));
			this.labelStrong.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("labelStrong.Dock")));
			this.labelStrong.Enabled = ((bool)(resources.GetObject("labelStrong.Enabled")));
			this.labelStrong.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.labelStrong.Font = ((System.Drawing.Font)(resources.GetObject("labelStrong.Font")));
			this.labelStrong.Image = ((System.Drawing.Image)(resources.GetObject("labelStrong.Image")));
			this.labelStrong.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("labelStrong.ImageAlign")));
			this.labelStrong.ImageIndex = ((int)(resources.GetObject("labelStrong.ImageIndex")));
			this.labelStrong.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("labelStrong.ImeMode")));
			this.labelStrong.Location = ((System.Drawing.Point)(resources.GetObject("labelStrong.Location")));
			this.labelStrong.Name = "labelStrong";
			this.labelStrong.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("labelStrong.RightToLeft")));
			this.labelStrong.Size = ((System.Drawing.Size)(resources.GetObject("labelStrong.Size")));
			this.labelStrong.TabIndex = ((int)(resources.GetObject("labelStrong.TabIndex")));
			this.labelStrong.Text = resources.GetString("labelStrong.Text");
			this.labelStrong.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("labelStrong.TextAlign")));
			this.labelStrong.Visible = ((bool)(resources.GetObject("labelStrong.Visible")));
			// 
			// labelWeak
			// 
			this.labelWeak.AccessibleDescription = resources.GetString("labelWeak.AccessibleDescription");
			this.labelWeak.AccessibleName = resources.GetString("labelWeak.AccessibleName");
			this.labelWeak.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("labelWeak.Anchor")));
			this.labelWeak.AutoSize = ((bool)(resources.GetObject("labelWeak.AutoSize")));
			this.labelWeak.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("labelWeak.Dock")));
			this.labelWeak.Enabled = ((bool)(resources.GetObject("labelWeak.Enabled")));
			this.labelWeak.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.labelWeak.Font = ((System.Drawing.Font)(resources.GetObject("labelWeak.Font")));
			this.labelWeak.Image = ((System.Drawing.Image)(resources.GetObject("labelWeak.Image")));
			this.labelWeak.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("labelWeak.ImageAlign")));
			this.labelWeak.ImageIndex = ((int)(resources.GetObject("labelWeak.ImageIndex")));
			this.labelWeak.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("labelWeak.ImeMode")));
			this.labelWeak.Location = ((System.Drawing.Point)(resources.GetObject("labelWeak.Location")));
			this.labelWeak.Name = "labelWeak";
			this.labelWeak.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("labelWeak.RightToLeft")));
			this.labelWeak.Size = ((System.Drawing.Size)(resources.GetObject("labelWeak.Size")));
			this.labelWeak.TabIndex = ((int)(resources.GetObject("labelWeak.TabIndex")));
			this.labelWeak.Text = resources.GetString("labelWeak.Text");
			this.labelWeak.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("labelWeak.TextAlign")));
			this.labelWeak.Visible = ((bool)(resources.GetObject("labelWeak.Visible")));
			// 
			// labelRepeat
			// 
			this.labelRepeat.AccessibleDescription = resources.GetString("labelRepeat.AccessibleDescription");
			this.labelRepeat.AccessibleName = resources.GetString("labelRepeat.AccessibleName");
			this.labelRepeat.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("labelRepeat.Anchor")));
			this.labelRepeat.AutoSize = ((bool)(resources.GetObject("labelRepeat.AutoSize")));
			this.labelRepeat.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("labelRepeat.Dock")));
			this.labelRepeat.Enabled = ((bool)(resources.GetObject("labelRepeat.Enabled")));
			this.labelRepeat.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.labelRepeat.Font = ((System.Drawing.Font)(resources.GetObject("labelRepeat.Font")));
			this.labelRepeat.Image = ((System.Drawing.Image)(resources.GetObject("labelRepeat.Image")));
			this.labelRepeat.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("labelRepeat.ImageAlign")));
			this.labelRepeat.ImageIndex = ((int)(resources.GetObject("labelRepeat.ImageIndex")));
			this.labelRepeat.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("labelRepeat.ImeMode")));
			this.labelRepeat.Location = ((System.Drawing.Point)(resources.GetObject("labelRepeat.Location")));
			this.labelRepeat.Name = "labelRepeat";
			this.labelRepeat.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("labelRepeat.RightToLeft")));
			this.labelRepeat.Size = ((System.Drawing.Size)(resources.GetObject("labelRepeat.Size")));
			this.labelRepeat.TabIndex = ((int)(resources.GetObject("labelRepeat.TabIndex")));
			this.labelRepeat.Text = resources.GetString("labelRepeat.Text");
			this.labelRepeat.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("labelRepeat.TextAlign")));
			this.labelRepeat.Visible = ((bool)(resources.GetObject("labelRepeat.Visible")));
			// 
			// numericRepeat
			// 
			this.numericRepeat.AccessibleDescription = resources.GetString("numericRepeat.AccessibleDescription");
			this.numericRepeat.AccessibleName = resources.GetString("numericRepeat.AccessibleName");
			this.numericRepeat.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("numericRepeat.Anchor")));
			this.numericRepeat.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("numericRepeat.Dock")));
			this.numericRepeat.Enabled = ((bool)(resources.GetObject("numericRepeat.Enabled")));
			this.numericRepeat.Font = ((System.Drawing.Font)(resources.GetObject("numericRepeat.Font")));
			this.numericRepeat.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("numericRepeat.ImeMode")));
			this.numericRepeat.Location = ((System.Drawing.Point)(resources.GetObject("numericRepeat.Location")));
			this.numericRepeat.Maximum = new System.Decimal(new int[] {
																		  5,
																		  0,
																		  0,
																		  0});
			this.numericRepeat.Minimum = new System.Decimal(new int[] {
																		  1,
																		  0,
																		  0,
																		  0});
			this.numericRepeat.Name = "numericRepeat";
			this.numericRepeat.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("numericRepeat.RightToLeft")));
			this.numericRepeat.Size = ((System.Drawing.Size)(resources.GetObject("numericRepeat.Size")));
			this.numericRepeat.TabIndex = ((int)(resources.GetObject("numericRepeat.TabIndex")));
			this.numericRepeat.TextAlign = ((System.Windows.Forms.HorizontalAlignment)(resources.GetObject("numericRepeat.TextAlign")));
			this.numericRepeat.ThousandsSeparator = ((bool)(resources.GetObject("numericRepeat.ThousandsSeparator")));
			this.numericRepeat.UpDownAlign = ((System.Windows.Forms.LeftRightAlignment)(resources.GetObject("numericRepeat.UpDownAlign")));
			this.numericRepeat.Value = new System.Decimal(new int[] {
																		1,
																		0,
																		0,
																		0});
			this.numericRepeat.Visible = ((bool)(resources.GetObject("numericRepeat.Visible")));
			// 
			// trackEdgeStrength
			// 
			this.trackEdgeStrength.AccessibleDescription = resources.GetString("trackEdgeStrength.AccessibleDescription");
			this.trackEdgeStrength.AccessibleName = resources.GetString("trackEdgeStrength.AccessibleName");
			this.trackEdgeStrength.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("trackEdgeStrength.Anchor")));
			this.trackEdgeStrength.AutoSize = false;
			this.trackEdgeStrength.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("trackEdgeStrength.BackgroundImage")));
			this.trackEdgeStrength.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("trackEdgeStrength.Dock")));
			this.trackEdgeStrength.Enabled = ((bool)(resources.GetObject("trackEdgeStrength.Enabled")));
			this.trackEdgeStrength.Font = ((System.Drawing.Font)(resources.GetObject("trackEdgeStrength.Font")));
			this.trackEdgeStrength.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("trackEdgeStrength.ImeMode")));
			this.trackEdgeStrength.Location = ((System.Drawing.Point)(resources.GetObject("trackEdgeStrength.Location")));
			this.trackEdgeStrength.Maximum = 255;
			this.trackEdgeStrength.Name = "trackEdgeStrength";
			this.trackEdgeStrength.Orientation = ((System.Windows.Forms.Orientation)(resources.GetObject("trackEdgeStrength.Orientation")));
			this.trackEdgeStrength.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("trackEdgeStrength.RightToLeft")));
			this.trackEdgeStrength.Size = ((System.Drawing.Size)(resources.GetObject("trackEdgeStrength.Size")));
			this.trackEdgeStrength.TabIndex = ((int)(resources.GetObject("trackEdgeStrength.TabIndex")));
			this.trackEdgeStrength.Text = resources.GetString("trackEdgeStrength.Text");
			this.trackEdgeStrength.TickFrequency = 10;
			this.trackEdgeStrength.Visible = ((bool)(resources.GetObject("trackEdgeStrength.Visible")));
			this.trackEdgeStrength.ValueChanged += new System.EventHandler(this.trackEdgeStrength_ValueChanged);
			// 
			// groupBlockSize
			// 
			this.groupBlockSize.AccessibleDescription = resources.GetString("groupBlockSize.AccessibleDescription");
			this.groupBlockSize.AccessibleName = resources.GetString("groupBlockSize.AccessibleName");
			this.groupBlockSize.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("groupBlockSize.Anchor")));
			this.groupBlockSize.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("groupBlockSize.BackgroundImage")));
			this.groupBlockSize.Controls.Add(this.numericBlockSize);
			this.groupBlockSize.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("groupBlockSize.Dock")));
			this.groupBlockSize.Enabled = ((bool)(resources.GetObject("groupBlockSize.Enabled")));
			this.groupBlockSize.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.groupBlockSize.Font = ((System.Drawing.Font)(resources.GetObject("groupBlockSize.Font")));
			this.groupBlockSize.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("groupBlockSize.ImeMode")));
			this.groupBlockSize.Location = ((System.Drawing.Point)(resources.GetObject("groupBlockSize.Location")));
			this.groupBlockSize.Name = "groupBlockSize";
			this.groupBlockSize.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("groupBlockSize.RightToLeft")));
			this.groupBlockSize.Size = ((System.Drawing.Size)(resources.GetObject("groupBlockSize.Size")));
			this.groupBlockSize.TabIndex = ((int)(resources.GetObject("groupBlockSize.TabIndex")));
			this.groupBlockSize.TabStop = false;
			this.groupBlockSize.Text = resources.GetString("groupBlockSize.Text");
			this.groupBlockSize.Visible = ((bool)(resources.GetObject("groupBlockSize.Visible")));
			// 
			// numericBlockSize
			// 
			this.numericBlockSize.AccessibleDescription = resources.GetString("numericBlockSize.AccessibleDescription");
			this.numericBlockSize.AccessibleName = resources.GetString("numericBlockSize.AccessibleName");
			this.numericBlockSize.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("numericBlockSize.Anchor")));
			this.numericBlockSize.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("numericBlockSize.Dock")));
			this.numericBlockSize.Enabled = ((bool)(resources.GetObject("numericBlockSize.Enabled")));
			this.numericBlockSize.Font = ((System.Drawing.Font)(resources.GetObject("numericBlockSize.Font")));
			this.numericBlockSize.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("numericBlockSize.ImeMode")));
			this.numericBlockSize.Location = ((System.Drawing.Point)(resources.GetObject("numericBlockSize.Location")));
			this.numericBlockSize.Maximum = new System.Decimal(new int[] {
																			 512,
																			 0,
																			 0,
																			 0});
			this.numericBlockSize.Minimum = new System.Decimal(new int[] {
																			 16,
																			 0,
																			 0,
																			 0});
			this.numericBlockSize.Name = "numericBlockSize";
			this.numericBlockSize.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("numericBlockSize.RightToLeft")));
			this.numericBlockSize.Size = ((System.Drawing.Size)(resources.GetObject("numericBlockSize.Size")));
			this.numericBlockSize.TabIndex = ((int)(resources.GetObject("numericBlockSize.TabIndex")));
			this.numericBlockSize.TextAlign = ((System.Windows.Forms.HorizontalAlignment)(resources.GetObject("numericBlockSize.TextAlign")));
			this.numericBlockSize.ThousandsSeparator = ((bool)(resources.GetObject("numericBlockSize.ThousandsSeparator")));
			this.numericBlockSize.UpDownAlign = ((System.Windows.Forms.LeftRightAlignment)(resources.GetObject("numericBlockSize.UpDownAlign")));
			this.numericBlockSize.Value = new System.Decimal(new int[] {
																		   16,
																		   0,
																		   0,
																		   0});
			this.numericBlockSize.Visible = ((bool)(resources.GetObject("numericBlockSize.Visible")));
			// 
			// groupType
			// 
			this.groupType.AccessibleDescription = resources.GetString("groupType.AccessibleDescription");
			this.groupType.AccessibleName = resources.GetString("groupType.AccessibleName");
			this.groupType.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("groupType.Anchor")));
			this.groupType.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("groupType.BackgroundImage")));
			this.groupType.Controls.Add(this.rdoBorderIsBright);
			this.groupType.Controls.Add(this.rdoBorderIsDark);
			this.groupType.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("groupType.Dock")));
			this.groupType.Enabled = ((bool)(resources.GetObject("groupType.Enabled")));
			this.groupType.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.groupType.Font = ((System.Drawing.Font)(resources.GetObject("groupType.Font")));
			this.groupType.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("groupType.ImeMode")));
			this.groupType.Location = ((System.Drawing.Point)(resources.GetObject("groupType.Location")));
			this.groupType.Name = "groupType";
			this.groupType.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("groupType.RightToLeft")));
			this.groupType.Size = ((System.Drawing.Size)(resources.GetObject("groupType.Size")));
			this.groupType.TabIndex = ((int)(resources.GetObject("groupType.TabIndex")));
			this.groupType.TabStop = false;
			this.groupType.Text = resources.GetString("groupType.Text");
			this.groupType.Visible = ((bool)(resources.GetObject("groupType.Visible")));
			// 
			// rdoBorderIsBright
			// 
			this.rdoBorderIsBright.AccessibleDescription = resources.GetString("rdoBorderIsBright.AccessibleDescription");
			this.rdoBorderIsBright.AccessibleName = resources.GetString("rdoBorderIsBright.AccessibleName");
			this.rdoBorderIsBright.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("rdoBorderIsBright.Anchor")));
			this.rdoBorderIsBright.Appearance = ((System.Windows.Forms.Appearance)(resources.GetObject("rdoBorderIsBright.Appearance")));
			this.rdoBorderIsBright.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("rdoBorderIsBright.BackgroundImage")));
			this.rdoBorderIsBright.CheckAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("rdoBorderIsBright.CheckAlign")));
			this.rdoBorderIsBright.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("rdoBorderIsBright.Dock")));
			this.rdoBorderIsBright.Enabled = ((bool)(resources.GetObject("rdoBorderIsBright.Enabled")));
			this.rdoBorderIsBright.FlatStyle = ((System.Windows.Forms.FlatStyle)(resources.GetObject("rdoBorderIsBright.FlatStyle")));
			this.rdoBorderIsBright.Font = ((System.Drawing.Font)(resources.GetObject("rdoBorderIsBright.Font")));
			this.rdoBorderIsBright.Image = ((System.Drawing.Image)(resources.GetObject("rdoBorderIsBright.Image")));
			this.rdoBorderIsBright.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("rdoBorderIsBright.ImageAlign")));
			this.rdoBorderIsBright.ImageIndex = ((int)(resources.GetObject("rdoBorderIsBright.ImageIndex")));
			this.rdoBorderIsBright.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("rdoBorderIsBright.ImeMode")));
			this.rdoBorderIsBright.Location = ((System.Drawing.Point)(resources.GetObject("rdoBorderIsBright.Location")));
			this.rdoBorderIsBright.Name = "rdoBorderIsBright";
			this.rdoBorderIsBright.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("rdoBorderIsBright.RightToLeft")));
			this.rdoBorderIsBright.Size = ((System.Drawing.Size)(resources.GetObject("rdoBorderIsBright.Size")));
			this.rdoBorderIsBright.TabIndex = ((int)(resources.GetObject("rdoBorderIsBright.TabIndex")));
			this.rdoBorderIsBright.Text = resources.GetString("rdoBorderIsBright.Text");
			this.rdoBorderIsBright.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("rdoBorderIsBright.TextAlign")));
			this.rdoBorderIsBright.Visible = ((bool)(resources.GetObject("rdoBorderIsBright.Visible")));
			// 
			// rdoBorderIsDark
			// 
			this.rdoBorderIsDark.AccessibleDescription = resources.GetString("rdoBorderIsDark.AccessibleDescription");
			this.rdoBorderIsDark.AccessibleName = resources.GetString("rdoBorderIsDark.AccessibleName");
			this.rdoBorderIsDark.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("rdoBorderIsDark.Anchor")));
			this.rdoBorderIsDark.Appearance = ((System.Windows.Forms.Appearance)(resources.GetObject("rdoBorderIsDark.Appearance")));
			this.rdoBorderIsDark.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("rdoBorderIsDark.BackgroundImage")));
			this.rdoBorderIsDark.CheckAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("rdoBorderIsDark.CheckAlign")));
			this.rdoBorderIsDark.Checked = true;
			this.rdoBorderIsDark.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("rdoBorderIsDark.Dock")));
			this.rdoBorderIsDark.Enabled = ((bool)(resources.GetObject("rdoBorderIsDark.Enabled")));
			this.rdoBorderIsDark.FlatStyle = ((System.Windows.Forms.FlatStyle)(resources.GetObject("rdoBorderIsDark.FlatStyle")));
			this.rdoBorderIsDark.Font = ((System.Drawing.Font)(resources.GetObject("rdoBorderIsDark.Font")));
			this.rdoBorderIsDark.Image = ((System.Drawing.Image)(resources.GetObject("rdoBorderIsDark.Image")));
			this.rdoBorderIsDark.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("rdoBorderIsDark.ImageAlign")));
			this.rdoBorderIsDark.ImageIndex = ((int)(resources.GetObject("rdoBorderIsDark.ImageIndex")));
			this.rdoBorderIsDark.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("rdoBorderIsDark.ImeMode")));
			this.rdoBorderIsDark.Location = ((System.Drawing.Point)(resources.GetObject("rdoBorderIsDark.Location")));
			this.rdoBorderIsDark.Name = "rdoBorderIsDark";
			this.rdoBorderIsDark.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("rdoBorderIsDark.RightToLeft")));
			this.rdoBorderIsDark.Size = ((System.Drawing.Size)(resources.GetObject("rdoBorderIsDark.Size")));
			this.rdoBorderIsDark.TabIndex = ((int)(resources.GetObject("rdoBorderIsDark.TabIndex")));
			this.rdoBorderIsDark.TabStop = true;
			this.rdoBorderIsDark.Text = resources.GetString("rdoBorderIsDark.Text");
			this.rdoBorderIsDark.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("rdoBorderIsDark.TextAlign")));
			this.rdoBorderIsDark.Visible = ((bool)(resources.GetObject("rdoBorderIsDark.Visible")));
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
			// buttonOK
			// 
			this.buttonOK.AccessibleDescription = resources.GetString("buttonOK.AccessibleDescription");
			this.buttonOK.AccessibleName = resources.GetString("buttonOK.AccessibleName");
			this.buttonOK.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("buttonOK.Anchor")));
			this.buttonOK.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("buttonOK.BackgroundImage")));
			this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.buttonOK.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("buttonOK.Dock")));
			this.buttonOK.Enabled = ((bool)(resources.GetObject("buttonOK.Enabled")));
			this.buttonOK.FlatStyle = ((System.Windows.Forms.FlatStyle)(resources.GetObject("buttonOK.FlatStyle")));
			this.buttonOK.Font = ((System.Drawing.Font)(resources.GetObject("buttonOK.Font")));
			this.buttonOK.Image = ((System.Drawing.Image)(resources.GetObject("buttonOK.Image")));
			this.buttonOK.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("buttonOK.ImageAlign")));
			this.buttonOK.ImageIndex = ((int)(resources.GetObject("buttonOK.ImageIndex")));
			this.buttonOK.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("buttonOK.ImeMode")));
			this.buttonOK.Location = ((System.Drawing.Point)(resources.GetObject("buttonOK.Location")));
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("buttonOK.RightToLeft")));
			this.buttonOK.Size = ((System.Drawing.Size)(resources.GetObject("buttonOK.Size")));
			this.buttonOK.TabIndex = ((int)(resources.GetObject("buttonOK.TabIndex")));
			this.buttonOK.Text = resources.GetString("buttonOK.Text");
			this.buttonOK.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("buttonOK.TextAlign")));
			this.buttonOK.Visible = ((bool)(resources.GetObject("buttonOK.Visible")));
			this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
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
			// FormEdgeLink
			// 
			this.AcceptButton = this.buttonOK;
			this.AccessibleDescription = resources.GetString("$this.AccessibleDescription");
			this.AccessibleName = resources.GetString("$this.AccessibleName");
			this.AutoScaleBaseSize = ((System.Drawing.Size)(resources.GetObject("$this.AutoScaleBaseSize")));
			this.AutoScroll = ((bool)(resources.GetObject("$this.AutoScroll")));
			this.AutoScrollMargin = ((System.Drawing.Size)(resources.GetObject("$this.AutoScrollMargin")));
			this.AutoScrollMinSize = ((System.Drawing.Size)(resources.GetObject("$this.AutoScrollMinSize")));
			this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
			this.CancelButton = this.buttonCancel;
			this.ClientSize = ((System.Drawing.Size)(resources.GetObject("$this.ClientSize")));
			this.Controls.Add(this.previewPanel);
			this.Controls.Add(this.panelParameter);
			this.Enabled = ((bool)(resources.GetObject("$this.Enabled")));
			this.Font = ((System.Drawing.Font)(resources.GetObject("$this.Font")));
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("$this.ImeMode")));
			this.Location = ((System.Drawing.Point)(resources.GetObject("$this.Location")));
			this.MaximizeBox = false;
			this.MaximumSize = ((System.Drawing.Size)(resources.GetObject("$this.MaximumSize")));
			this.MinimizeBox = false;
			this.MinimumSize = ((System.Drawing.Size)(resources.GetObject("$this.MinimumSize")));
			this.Name = "FormEdgeLink";
			this.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("$this.RightToLeft")));
			this.StartPosition = ((System.Windows.Forms.FormStartPosition)(resources.GetObject("$this.StartPosition")));
			this.Text = resources.GetString("$this.Text");
			this.panelParameter.ResumeLayout(false);
			this.groupDisplay.ResumeLayout(false);
			this.groupRepeat.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.numericEdgeStrength)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numericRepeat)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.trackEdgeStrength)).EndInit();
			this.groupBlockSize.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.numericBlockSize)).EndInit();
			this.groupType.ResumeLayout(false);
			this.ResumeLayout(false);

		}

		/// <summary>
		/// 加工実行
		/// </summary>
		public void DoProcessing()
		{
			// This public overload uses _elinkParameter, so a caller can apply the accepted
			// settings after the dialog closes.
			DoProcessing(_elinkParameter);
		}

		/// <summary>
		/// 加工実行
		/// </summary>
		/// <param name="param">加工パラメータ</param>
		private void DoProcessing(ElinkParameter param)
		{
			// Reads srcImage and writes the result into destImage.
			EdgeLink process = new EdgeLink();
			process.Parameter = param;
			process.DoProcessing(srcImage, destImage);
		}

		#endregion


        /// <summary>
        /// Copies a parameter object into the controls. FrameSize, Inflection and TableLow have no
        /// controls and are not shown.
        /// </summary>
        private void UpdateDialogItem(ElinkParameter param)
        {
            // Only 1 selects the dark-border option; any other stored value selects bright.
            // GetDialogItem writes back only 0 or 1.
            if (param.EdgeType == 1)
            {
                rdoBorderIsDark.Checked   = true;
            }
            else
            {
                rdoBorderIsBright.Checked = true;
            }
            // Stored values must lie within the designer ranges (block size 16 to 512, repeat 1 to
            // 5, strength 0 to 255), because NumericUpDown and TrackBar throw on out-of-range
            // values.
            numericBlockSize.Value  = param.BlockSize;
            // The slider shows edge strength as 255 minus TableHigh, so a stronger setting means a
            // lower threshold. For example, the default TableHigh of 128 shows as 127, and a
            // slider value of 200 is stored as 55.
            trackEdgeStrength.Value = 255 - param.TableHigh;
            numericEdgeStrength.Value = 255 - param.TableHigh;
            numericRepeat.Value     = param.Repeat;
        }


        /// <summary>
        /// Each call builds a new object, so the result is never the instance held in
        /// _previewParameter; buttonOK_Click compares the two with Equals.
        /// </summary>
        private ElinkParameter GetDialogItem()
        {
            ElinkParameter param = new ElinkParameter();

            if(rdoBorderIsBright.Checked)
            {
                param.EdgeType    = 0;
            }
            else
            {
                param.EdgeType    = 1;
            }
            param.BlockSize   = (int)numericBlockSize.Value;
            param.FrameSize   = ElinkParameter.DEF_FRAME_SIZE;
            param.Inflection  = ElinkParameter.DEF_INFLECTION;
            param.TableLow    = ElinkParameter.DEF_TABLE_LOW;
            // This reverses the inversion in UpdateDialogItem. FrameSize, Inflection and TableLow
            // are fixed here, so stored values for them are replaced with 4, 20 and 0 on OK.
            param.TableHigh   = 255 - trackEdgeStrength.Value;
            param.Repeat      = (int)numericRepeat.Value;
 
            return param;
        }


        /// <summary>
        /// Uses _elinkParameter, so callers must assign it first, as buttonOK_Click does.
        /// </summary>
        private void UpdatePreview()
        {
            UpdatePreview(_elinkParameter);
        }

        private void UpdatePreview(ElinkParameter param)
        {
            this.Cursor = Cursors.WaitCursor;
            try
            {
                DoProcessing(param);
                // While the source view is checked, the result is computed but the panel keeps
                // showing the source.
                if (!checkDispSource.Checked){
                    previewPanel.ImageData = destImage;
                    previewPanel.UpdateImage();
                }
            }
            finally
            {
                // The cursor is restored even if processing throws.
                this.Cursor = Cursors.Default;
            }
        }
		
		/// <summary>
		/// パラメータ保存
		/// </summary>
		private void SaveParameter()
		{
            // _elinkParameter is null only after Parameter was set to null. In that case no
            // parameter values are written, and only the geometry may be saved.
            if(_elinkParameter != null)
            {
                //
                // プロファイル書き込み
                //
                _profile.SetValue(ELINK_SECTION, "EdgeType",    _elinkParameter.EdgeType);
                _profile.SetValue(ELINK_SECTION, "BlockSize",   _elinkParameter.BlockSize);
                _profile.SetValue(ELINK_SECTION, "FrameSize",   _elinkParameter.FrameSize);
                _profile.SetValue(ELINK_SECTION, "Inflection",  _elinkParameter.Inflection);
                _profile.SetValue(ELINK_SECTION, "Repeat",      _elinkParameter.Repeat);
                _profile.SetValue(ELINK_SECTION, "TableHigh",   _elinkParameter.TableHigh);
                _profile.SetValue(ELINK_SECTION, "TableLow",    _elinkParameter.TableLow);
            }

            // Window geometry is saved only in image mode, so the shrunken parameter-only size
            // never replaces the stored dialog size.
            if((srcImage != null) && (destImage != null))
            {
                FormProfiler profile = new FormProfiler(_profile, this);
                profile.SaveParameter();
            }
        }


		/// <summary>
		/// パラメータ読み込み
		/// </summary>
		private void LoadParameter()
		{
            // The third argument to each GetValue call is the ElinkParameter default for that key.
            _elinkParameter = new ElinkParameter();

			_elinkParameter.EdgeType   = _profile.GetValue(ELINK_SECTION, "EdgeType",   ElinkParameter.DEF_EDGE_TYPE);
			_elinkParameter.BlockSize  = _profile.GetValue(ELINK_SECTION, "BlockSize",  ElinkParameter.DEF_BLOCK_SIZE);
			_elinkParameter.FrameSize  = _profile.GetValue(ELINK_SECTION, "FrameSize",  ElinkParameter.DEF_FRAME_SIZE);
			_elinkParameter.Inflection = _profile.GetValue(ELINK_SECTION, "Inflection", ElinkParameter.DEF_INFLECTION);
            _elinkParameter.Repeat     = _profile.GetValue(ELINK_SECTION, "Repeat", ElinkParameter.DEF_REPEAT);
			_elinkParameter.TableHigh  = _profile.GetValue(ELINK_SECTION, "TableHigh",  ElinkParameter.DEF_TABLE_HIGH);
			_elinkParameter.TableLow   = _profile.GetValue(ELINK_SECTION, "TableLow",   ElinkParameter.DEF_TABLE_LOW);

			// Restores the stored window position and size, using the DEF_ constants as defaults.
			// The constructor may then override the size in parameter-only mode.
			FormProfiler profiler = new FormProfiler(_profile, this);
            profiler.LoadParameter(DEF_LEFT, DEF_TOP, DEF_WIDTH, DEF_HEIGHT);
        }

		#endregion


		#region イベント処理

		/// <summary>
		/// Makes the controls' values the accepted parameters, processes the image unless the last
		/// preview already produced them, and saves to the profile. The button's DialogResult.OK
		/// closes a dialog shown with ShowDialog after this handler returns.
		/// </summary>
		private void buttonOK_Click(object sender, System.EventArgs e)
		{
			bool isChanged = false;

			ElinkParameter param = GetDialogItem();

            if (_previewParameter == null)
            {
                // With no preview yet, destImage holds no result for these settings, so processing
                // is required.
                isChanged = true;
                _elinkParameter = param;
            }
            else
            {
                // If the settings still match the last preview, destImage already holds that
                // result, so the preview parameters are kept and processing is skipped.
                if(!(param.Equals(_previewParameter)))
                {
                    isChanged = true;
                    _elinkParameter = param;
                }
                else
                {
                    _elinkParameter = _previewParameter;
                }
            }

            // In parameter-only mode srcImage is null and nothing is processed. Otherwise
            // UpdatePreview also shows destImage unless the source view is checked.
            if(isChanged && (srcImage != null))
            {
                UpdatePreview();
	        }

            // Runs on every OK, whether or not anything changed.
            SaveParameter();
        }
	
		/// <summary>
		/// Preview processes with the current controls but leaves _elinkParameter unchanged. The
		/// empty catch swallows any exception, so a failed preview shows no message.
		/// </summary>
		private void buttonPreview_Click(object sender, System.EventArgs e)
		{
			try{
				_previewParameter = GetDialogItem();

				// Processing runs before the checkbox is cleared. Unchecking it raises
				// CheckedChanged, which then shows the fresh destImage.
				UpdatePreview(_previewParameter);
				// If the box was already unchecked, no event fires, but UpdatePreview has already
				// shown destImage.
				checkDispSource.Checked = false;
			}
			catch{
				// A failed preview leaves no result, so OK processes again.
				_previewParameter = null;
			}
		}
		

		/// <summary>
		/// The slider and the numeric box update each other. The loop stops because assigning an
		/// equal value raises no further ValueChanged.
		/// </summary>
		private void trackEdgeStrength_ValueChanged(object sender, System.EventArgs e)
		{
			// numericEdgeStrength has the slider's 0 to 255 range, so this assignment stays within
			// range.
			numericEdgeStrength.Value = trackEdgeStrength.Value;
		}


		private void numericEdgeStrength_ValueChanged(object sender, System.EventArgs e)
		{
			trackEdgeStrength.Value = (int)numericEdgeStrength.Value;
		}


		/// <summary>
		/// Switches the panel between the original and the last processed image without processing
		/// again. Before any preview or OK, destImage holds whatever it contained when passed in.
		/// </summary>
		private void checkDispSource_CheckedChanged(object sender, System.EventArgs e)
		{
			if(checkDispSource.Checked){
				previewPanel.ImageData = srcImage;
				previewPanel.UpdateImage();
			}
			else{
				previewPanel.ImageData = destImage;
				previewPanel.UpdateImage();
			}
		}

		#endregion
	}
}
