/*
 * A Windows Forms dialog that edits watershed settings (the low water level and whether borders
 * are bright or dark) and, when given source and segmentation images, previews the segmentation
 * over a chosen background. The constructor loads the settings and window placement from an XML
 * profile in the application's startup folder, and OK writes them back. The controls are read into
 * a parameter by GetDialogItem; UpdatePreview passes that parameter to a new Watershed run over
 * the four images, then UpdateDisplayImage picks what the preview panel shows. _previewParameter
 * remembers the last previewed settings, so OK can skip a second run when nothing has changed.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using MiraTo;
using MiraTo.Profile;                                   // ADDED 2012/02/16

namespace MiraTo.Imaging.Processing
{
	/// <summary>
	/// ñ≥ñ íÜâõêêå`à∆Ç∆ÇÈ		≥–≤›ÃﬂÔæ›∏Æ
	/// </summary>
	public class FormSegmentation : System.Windows.Forms.Form
	{
		// Add 2012/02/16
		private const string SEC_NAME			= "Segmentation";
		/// <summary>
		/// These three keys are the only values this form writes to the profile itself; window
		/// placement is handled by FormProfiler.
		/// </summary>
		private const string KEY_BORDER_IS_BRIGHT	= "BorderIsBright";
		private const string KEY_WATER_LEVEL_HIGH	= "WaterLevelHigh";
		private const string KEY_WATER_LEVEL_LOW	= "WaterLevelLow";

		private const int	DEF_LEFT				= 100;						// ADD 2011/06/13
		private const int	DEF_TOP					= 100;						// ADD 2011/06/13
		private const int	DEF_WIDTH				= 1000;						// MOD 2011/06/13
		private const int	DEF_HEIGHT				= 700;						// MOD 2011/06/13

		/// <summary>
		/// The confirmed parameter: it is loaded in the constructor, replaced on OK, and read by
		/// the public DoProcessing and the Parameter property.
		/// </summary>
		private WatershedParameter	_watershedParam		= null;				// ÉEÉHÅ[ÉgÉâÉCÉìÉpÉâÉÅÅ[É^
		/// <summary>
		/// Stays null until the first preview, which tells OK that processing has never run.
		/// </summary>
		private WatershedParameter	_previewParameter	= null;				// É_ÉCÉAÉçÉOÇ≈ÉXÉìÉvÉåÉrÉÖÅ[ÇµÇΩÉpÉâÉÅÅ[É^

		private System.Windows.Forms.Panel		panelParameter;
		private System.Windows.Forms.Button		buttonPreview;
		private System.Windows.Forms.Button		buttonCancel;
		private System.Windows.Forms.Button		buttonOK;
		private System.Windows.Forms.GroupBox	groupSegmentNum;
		private System.Windows.Forms.GroupBox	groupDisplay;
		private System.Windows.Forms.CheckBox	checkDispFilter;
		private System.Windows.Forms.TrackBar	trackSegment;
		private System.Windows.Forms.CheckBox	checkDisplaySegment;
		private System.Windows.Forms.Label labelMany;
		private System.Windows.Forms.Label labelFew;
		private System.Windows.Forms.NumericUpDown numericSegment;
		private System.Windows.Forms.GroupBox groupType;
		private System.Windows.Forms.RadioButton rdoBorderIsBright;
		private System.Windows.Forms.RadioButton rdoBorderIsDark;
		private System.ComponentModel.Container components = null;

		private VsImageData srcImage			= null;						// åªç›ï\é¶ÇµÇƒÇ¢ÇÈâ∫ëÿâÊëú
		private VsImageData filterImage		= null;						// ÉGÉbÉWã≠í≤çœÇ›âÊëú
		private VsImageData segmentationImage	= null;						// Ç≠Ç ÇÁÇµâÊëú
		private VsImageData displayImage		= null;						// âÊñ è„Ç…ï\é¶Ç∑ÇÈâÊëú
		/// <summary>
		/// Non-null only when the constructor made its own copy of the source, and it marks that
		/// copy for disposal.
		/// </summary>
		private VsImageData ownFilterImage	= null;
		private PreviewPanel previewPanel;								// ÉeÉXÉgâÊñ èÓïÒÉpÉlÉã

		private MiraTo.Profile.Profile _profile;						// ADD 2012/02/25

		public FormSegmentation(VsImageData src, VsImageData filter, VsImageData segmentation)
		{
			// This must run first, because LoadParameter hands this form to FormProfiler and
			// UpdateDialogItem writes into the controls.
			InitializeComponent();

			_profile = new MiraTo.Profile.Xml (Application.StartupPath + "\\ProfileSegmentation.xml");	// ADD 2012/02/25
			LoadParameter();														// ADD 2012/02/25

			// This runs before the images are stored, so in parameter-only mode it is the only
			// step that fills the controls.
			UpdateDialogItem(_watershedParam);						// MOD 2012/02/13

			srcImage			= src;
			filterImage			= filter;
			segmentationImage	= segmentation;

			// Without a source or segmentation image the dialog only edits parameters: OK stays
			// usable, preview is disabled, the form shrinks to the parameter panel, and
			// displayImage stays null.
			if((srcImage == null) || (segmentationImage == null))
			{
				buttonOK.Enabled		= true;
				buttonPreview.Enabled	= false;
			
				// ÉåÉCÉAÉEÉgï‚ê≥	 ADD 2011/12/01
				this.Width		= panelParameter.Width + 20;
				this.Height		= panelParameter.Height + 50;

				return;
			}

			// The 24-bit buffer, sized to the source, is the blend target used when the
			// segmentation overlay is shown.
			displayImage = new VsImageData(srcImage.Size, PixelFormat.Pixel24bppBgr);


			// Without a filter image, the filter is a copy of the source owned by this form, which
			// keeps the null guard in UpdateDisplayImage from hiding the preview and leaves the
			// edge-link button a buffer of its own to write.
			if(filterImage == null)									// MOD 2012/02/13	Ωﬁª ﬂ›∏ò›Ïñhé~
				filterImage = ownFilterImage = srcImage.Copy();

			// The check box handlers are bound to Click, and setting Checked in code does not
			// raise Click, so the display is redrawn explicitly on the next line.
			checkDispFilter.Checked	= true;

			UpdateDisplayImage();
		}

		/// <summary>
		/// The setter pushes a non-null value into the controls; a null is stored but leaves the
		/// controls as they are.
		/// </summary>
		public WatershedParameter Parameter
		{
			get { return _watershedParam; }
			set
			{
				_watershedParam = value;
				if(_watershedParam != null)
					UpdateDialogItem(_watershedParam);
			}
		}

		/// <summary>
		/// å„énññèàóù			//	ADD 2011/07/19
		/// </summary>
		/// <param name="disposing"></param>
		protected override void Dispose( bool disposing )
		{
			// displayImage and a filter copy are created by this form, so they are disposed here;
			// the images passed in belong to the caller and are left alone.
			if(displayImage != null)
				displayImage.Dispose();
			if(ownFilterImage != null)
				ownFilterImage.Dispose();

			if( disposing )
				if (components != null) 
					components.Dispose();
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// ÉfÉUÉCÉiÉTÉ|Å[ÉgÇ…ïKóvÇ»É\ÉbÉhÅB
		/// Ç±ÇÃÉ\ÉbÉhÇÃì‡óeÇÉRÅ[ÉhÉGÉfÉBÉ^Ç≈ïœçXÇµÇ»Ç¢Ç≈ÇæÇ≥Ç¢ÅB
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(FormSegmentation));
			this.panelParameter = new System.Windows.Forms.Panel();
			this.groupType = new System.Windows.Forms.GroupBox();
			this.rdoBorderIsBright = new System.Windows.Forms.RadioButton();
			this.rdoBorderIsDark = new System.Windows.Forms.RadioButton();
			this.groupDisplay = new System.Windows.Forms.GroupBox();
			this.checkDisplaySegment = new System.Windows.Forms.CheckBox();
			this.checkDispFilter = new System.Windows.Forms.CheckBox();
			this.groupSegmentNum = new System.Windows.Forms.GroupBox();
			this.numericSegment = new System.Windows.Forms.NumericUpDown();
			this.labelFew = new System.Windows.Forms.Label();
			this.labelMany = new System.Windows.Forms.Label();
			this.trackSegment = new System.Windows.Forms.TrackBar();
			this.buttonPreview = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.buttonOK = new System.Windows.Forms.Button();
			this.previewPanel = new MiraTo.Imaging.PreviewPanel();
			this.panelParameter.SuspendLayout();
			this.groupType.SuspendLayout();
			this.groupDisplay.SuspendLayout();
			this.groupSegmentNum.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.numericSegment)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.trackSegment)).BeginInit();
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
			this.panelParameter.Controls.Add(this.groupType);
			this.panelParameter.Controls.Add(this.groupDisplay);
			this.panelParameter.Controls.Add(this.groupSegmentNum);
			this.panelParameter.Controls.Add(this.buttonPreview);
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
			this.groupType.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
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
			// groupDisplay
			// 
			this.groupDisplay.AccessibleDescription = resources.GetString("groupDisplay.AccessibleDescription");
			this.groupDisplay.AccessibleName = resources.GetString("groupDisplay.AccessibleName");
			this.groupDisplay.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("groupDisplay.Anchor")));
			this.groupDisplay.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("groupDisplay.BackgroundImage")));
			this.groupDisplay.Controls.Add(this.checkDisplaySegment);
			this.groupDisplay.Controls.Add(this.checkDispFilter);
			this.groupDisplay.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("groupDisplay.Dock")));
			this.groupDisplay.Enabled = ((bool)(resources.GetObject("groupDisplay.Enabled")));
			this.groupDisplay.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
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
			// checkDisplaySegment
			// 
			this.checkDisplaySegment.AccessibleDescription = resources.GetString("checkDisplaySegment.AccessibleDescription");
			this.checkDisplaySegment.AccessibleName = resources.GetString("checkDisplaySegment.AccessibleName");
			this.checkDisplaySegment.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("checkDisplaySegment.Anchor")));
			this.checkDisplaySegment.Appearance = ((System.Windows.Forms.Appearance)(resources.GetObject("checkDisplaySegment.Appearance")));
			this.checkDisplaySegment.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("checkDisplaySegment.BackgroundImage")));
			this.checkDisplaySegment.CheckAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("checkDisplaySegment.CheckAlign")));
			this.checkDisplaySegment.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("checkDisplaySegment.Dock")));
			this.checkDisplaySegment.Enabled = ((bool)(resources.GetObject("checkDisplaySegment.Enabled")));
			this.checkDisplaySegment.FlatStyle = ((System.Windows.Forms.FlatStyle)(resources.GetObject("checkDisplaySegment.FlatStyle")));
			this.checkDisplaySegment.Font = ((System.Drawing.Font)(resources.GetObject("checkDisplaySegment.Font")));
			this.checkDisplaySegment.Image = ((System.Drawing.Image)(resources.GetObject("checkDisplaySegment.Image")));
			this.checkDisplaySegment.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("checkDisplaySegment.ImageAlign")));
			this.checkDisplaySegment.ImageIndex = ((int)(resources.GetObject("checkDisplaySegment.ImageIndex")));
			this.checkDisplaySegment.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("checkDisplaySegment.ImeMode")));
			this.checkDisplaySegment.Location = ((System.Drawing.Point)(resources.GetObject("checkDisplaySegment.Location")));
			this.checkDisplaySegment.Name = "checkDisplaySegment";
			this.checkDisplaySegment.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("checkDisplaySegment.RightToLeft")));
			this.checkDisplaySegment.Size = ((System.Drawing.Size)(resources.GetObject("checkDisplaySegment.Size")));
			this.checkDisplaySegment.TabIndex = ((int)(resources.GetObject("checkDisplaySegment.TabIndex")));
			this.checkDisplaySegment.Text = resources.GetString("checkDisplaySegment.Text");
			this.checkDisplaySegment.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("checkDisplaySegment.TextAlign")));
			this.checkDisplaySegment.Visible = ((bool)(resources.GetObject("checkDisplaySegment.Visible")));
			this.checkDisplaySegment.Click += new System.EventHandler(this.checkDisplaySegment_Click);
			// 
			// checkDispFilter
			// 
			this.checkDispFilter.AccessibleDescription = resources.GetString("checkDispFilter.AccessibleDescription");
			this.checkDispFilter.AccessibleName = resources.GetString("checkDispFilter.AccessibleName");
			this.checkDispFilter.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("checkDispFilter.Anchor")));
			this.checkDispFilter.Appearance = ((System.Windows.Forms.Appearance)(resources.GetObject("checkDispFilter.Appearance")));
			this.checkDispFilter.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("checkDispFilter.BackgroundImage")));
			this.checkDispFilter.CheckAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("checkDispFilter.CheckAlign")));
			this.checkDispFilter.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("checkDispFilter.Dock")));
			this.checkDispFilter.Enabled = ((bool)(resources.GetObject("checkDispFilter.Enabled")));
			this.checkDispFilter.FlatStyle = ((System.Windows.Forms.FlatStyle)(resources.GetObject("checkDispFilter.FlatStyle")));
			this.checkDispFilter.Font = ((System.Drawing.Font)(resources.GetObject("checkDispFilter.Font")));
			this.checkDispFilter.Image = ((System.Drawing.Image)(resources.GetObject("checkDispFilter.Image")));
			this.checkDispFilter.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("checkDispFilter.ImageAlign")));
			this.checkDispFilter.ImageIndex = ((int)(resources.GetObject("checkDispFilter.ImageIndex")));
			this.checkDispFilter.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("checkDispFilter.ImeMode")));
			this.checkDispFilter.Location = ((System.Drawing.Point)(resources.GetObject("checkDispFilter.Location")));
			this.checkDispFilter.Name = "checkDispFilter";
			this.checkDispFilter.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("checkDispFilter.RightToLeft")));
			this.checkDispFilter.Size = ((System.Drawing.Size)(resources.GetObject("checkDispFilter.Size")));
			this.checkDispFilter.TabIndex = ((int)(resources.GetObject("checkDispFilter.TabIndex")));
			this.checkDispFilter.Text = resources.GetString("checkDispFilter.Text");
			this.checkDispFilter.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("checkDispFilter.TextAlign")));
			this.checkDispFilter.Visible = ((bool)(resources.GetObject("checkDispFilter.Visible")));
			this.checkDispFilter.Click += new System.EventHandler(this.checkDispFilter_Click);
			// 
			// groupSegmentNum
			// 
			this.groupSegmentNum.AccessibleDescription = resources.GetString("groupSegmentNum.AccessibleDescription");
			this.groupSegmentNum.AccessibleName = resources.GetString("groupSegmentNum.AccessibleName");
			this.groupSegmentNum.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("groupSegmentNum.Anchor")));
			this.groupSegmentNum.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("groupSegmentNum.BackgroundImage")));
			this.groupSegmentNum.Controls.Add(this.numericSegment);
			this.groupSegmentNum.Controls.Add(this.labelFew);
			this.groupSegmentNum.Controls.Add(this.labelMany);
			this.groupSegmentNum.Controls.Add(this.trackSegment);
			this.groupSegmentNum.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("groupSegmentNum.Dock")));
			this.groupSegmentNum.Enabled = ((bool)(resources.GetObject("groupSegmentNum.Enabled")));
			this.groupSegmentNum.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.groupSegmentNum.Font = ((System.Drawing.Font)(resources.GetObject("groupSegmentNum.Font")));
			this.groupSegmentNum.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("groupSegmentNum.ImeMode")));
			this.groupSegmentNum.Location = ((System.Drawing.Point)(resources.GetObject("groupSegmentNum.Location")));
			this.groupSegmentNum.Name = "groupSegmentNum";
			this.groupSegmentNum.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("groupSegmentNum.RightToLeft")));
			this.groupSegmentNum.Size = ((System.Drawing.Size)(resources.GetObject("groupSegmentNum.Size")));
			this.groupSegmentNum.TabIndex = ((int)(resources.GetObject("groupSegmentNum.TabIndex")));
			this.groupSegmentNum.TabStop = false;
			this.groupSegmentNum.Text = resources.GetString("groupSegmentNum.Text");
			this.groupSegmentNum.Visible = ((bool)(resources.GetObject("groupSegmentNum.Visible")));
			// 
			// numericSegment
			// 
			this.numericSegment.AccessibleDescription = resources.GetString("numericSegment.AccessibleDescription");
			this.numericSegment.AccessibleName = resources.GetString("numericSegment.AccessibleName");
			this.numericSegment.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("numericSegment.Anchor")));
			this.numericSegment.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("numericSegment.Dock")));
			this.numericSegment.Enabled = ((bool)(resources.GetObject("numericSegment.Enabled")));
			this.numericSegment.Font = ((System.Drawing.Font)(resources.GetObject("numericSegment.Font")));
			this.numericSegment.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("numericSegment.ImeMode")));
			this.numericSegment.Location = ((System.Drawing.Point)(resources.GetObject("numericSegment.Location")));
			this.numericSegment.Maximum = new System.Decimal(new int[] {
            254,
            0,
            0,
            0});
			this.numericSegment.Name = "numericSegment";
			this.numericSegment.ReadOnly = true;
			this.numericSegment.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("numericSegment.RightToLeft")));
			this.numericSegment.Size = ((System.Drawing.Size)(resources.GetObject("numericSegment.Size")));
			this.numericSegment.TabIndex = ((int)(resources.GetObject("numericSegment.TabIndex")));
			this.numericSegment.TextAlign = ((System.Windows.Forms.HorizontalAlignment)(resources.GetObject("numericSegment.TextAlign")));
			this.numericSegment.ThousandsSeparator = ((bool)(resources.GetObject("numericSegment.ThousandsSeparator")));
			this.numericSegment.UpDownAlign = ((System.Windows.Forms.LeftRightAlignment)(resources.GetObject("numericSegment.UpDownAlign")));
			this.numericSegment.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
			this.numericSegment.Visible = ((bool)(resources.GetObject("numericSegment.Visible")));
			this.numericSegment.Click += new System.EventHandler(this.numericSegment_Click);
			// 
			// labelFew
			// 
			this.labelFew.AccessibleDescription = resources.GetString("labelFew.AccessibleDescription");
			this.labelFew.AccessibleName = resources.GetString("labelFew.AccessibleName");
			this.labelFew.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("labelFew.Anchor")));
			this.labelFew.AutoSize = ((bool)(resources.GetObject("labelFew.AutoSize")));
			this.labelFew.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("labelFew.Dock")));
			this.labelFew.Enabled = ((bool)(resources.GetObject("labelFew.Enabled")));
			this.labelFew.Font = ((System.Drawing.Font)(resources.GetObject("labelFew.Font")));
			this.labelFew.Image = ((System.Drawing.Image)(resources.GetObject("labelFew.Image")));
			this.labelFew.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("labelFew.ImageAlign")));
			this.labelFew.ImageIndex = ((int)(resources.GetObject("labelFew.ImageIndex")));
			this.labelFew.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("labelFew.ImeMode")));
			this.labelFew.Location = ((System.Drawing.Point)(resources.GetObject("labelFew.Location")));
			this.labelFew.Name = "labelFew";
			this.labelFew.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("labelFew.RightToLeft")));
			this.labelFew.Size = ((System.Drawing.Size)(resources.GetObject("labelFew.Size")));
			this.labelFew.TabIndex = ((int)(resources.GetObject("labelFew.TabIndex")));
			this.labelFew.Text = resources.GetString("labelFew.Text");
			this.labelFew.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("labelFew.TextAlign")));
			this.labelFew.Visible = ((bool)(resources.GetObject("labelFew.Visible")));
			// 
			// labelMany
			// 
			this.labelMany.AccessibleDescription = resources.GetString("labelMany.AccessibleDescription");
			this.labelMany.AccessibleName = resources.GetString("labelMany.AccessibleName");
			this.labelMany.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("labelMany.Anchor")));
			this.labelMany.AutoSize = ((bool)(resources.GetObject("labelMany.AutoSize")));
			this.labelMany.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("labelMany.Dock")));
			this.labelMany.Enabled = ((bool)(resources.GetObject("labelMany.Enabled")));
			this.labelMany.Font = ((System.Drawing.Font)(resources.GetObject("labelMany.Font")));
			this.labelMany.Image = ((System.Drawing.Image)(resources.GetObject("labelMany.Image")));
			this.labelMany.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("labelMany.ImageAlign")));
			this.labelMany.ImageIndex = ((int)(resources.GetObject("labelMany.ImageIndex")));
			this.labelMany.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("labelMany.ImeMode")));
			this.labelMany.Location = ((System.Drawing.Point)(resources.GetObject("labelMany.Location")));
			this.labelMany.Name = "labelMany";
			this.labelMany.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("labelMany.RightToLeft")));
			this.labelMany.Size = ((System.Drawing.Size)(resources.GetObject("labelMany.Size")));
			this.labelMany.TabIndex = ((int)(resources.GetObject("labelMany.TabIndex")));
			this.labelMany.Text = resources.GetString("labelMany.Text");
			this.labelMany.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("labelMany.TextAlign")));
			this.labelMany.Visible = ((bool)(resources.GetObject("labelMany.Visible")));
			// 
			// trackSegment
			// 
			this.trackSegment.AccessibleDescription = resources.GetString("trackSegment.AccessibleDescription");
			this.trackSegment.AccessibleName = resources.GetString("trackSegment.AccessibleName");
			this.trackSegment.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("trackSegment.Anchor")));
			this.trackSegment.AutoSize = false;
			this.trackSegment.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("trackSegment.BackgroundImage")));
			this.trackSegment.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("trackSegment.Dock")));
			this.trackSegment.Enabled = ((bool)(resources.GetObject("trackSegment.Enabled")));
			this.trackSegment.Font = ((System.Drawing.Font)(resources.GetObject("trackSegment.Font")));
			this.trackSegment.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("trackSegment.ImeMode")));
			this.trackSegment.Location = ((System.Drawing.Point)(resources.GetObject("trackSegment.Location")));
			this.trackSegment.Maximum = 254;
			this.trackSegment.Name = "trackSegment";
			this.trackSegment.Orientation = ((System.Windows.Forms.Orientation)(resources.GetObject("trackSegment.Orientation")));
			this.trackSegment.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("trackSegment.RightToLeft")));
			this.trackSegment.Size = ((System.Drawing.Size)(resources.GetObject("trackSegment.Size")));
			this.trackSegment.TabIndex = ((int)(resources.GetObject("trackSegment.TabIndex")));
			this.trackSegment.Text = resources.GetString("trackSegment.Text");
			this.trackSegment.TickFrequency = 10;
			this.trackSegment.Value = 254;
			this.trackSegment.Visible = ((bool)(resources.GetObject("trackSegment.Visible")));
			this.trackSegment.ValueChanged += new System.EventHandler(this.trackSegment_ValueChanged);
			this.trackSegment.MouseUp += new System.Windows.Forms.MouseEventHandler(this.trackSegment_MouseUp);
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
			// FormSegmentation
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
			this.Name = "FormSegmentation";
			this.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("$this.RightToLeft")));
			this.StartPosition = ((System.Windows.Forms.FormStartPosition)(resources.GetObject("$this.StartPosition")));
			this.Text = resources.GetString("$this.Text");
			this.panelParameter.ResumeLayout(false);
			this.groupType.ResumeLayout(false);
			this.groupDisplay.ResumeLayout(false);
			this.groupSegmentNum.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.numericSegment)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.trackSegment)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// ìùçáèàóù
		/// </summary>
		public void DoProcessing()
		{
			DoProcessing(_watershedParam);
		}

		private void DoProcessing(WatershedParameter	param)
		{
			// A new Watershed is created for each run, so no state carries over between runs.
			Watershed wsc = new Watershed();
			wsc.Parameter			= param;
			wsc.DoProcessing(srcImage, filterImage, segmentationImage, displayImage);
		}

		private void UpdateDialogItem(WatershedParameter param)
		{
			// The numeric box and track bar both stop at 254, so a stored low level above 254 or
			// below their minimum throws here.
			numericSegment.Value		= param.WaterLevelLow;
			trackSegment.Value			= param.WaterLevelLow;

			// Any value other than 1, including out-of-range ones, selects dark borders.
			if(param.BorderIsBright == 1)
				rdoBorderIsBright.Checked	= true;
			else
				rdoBorderIsDark.Checked		= true;
		}

		private WatershedParameter GetDialogItem()
		{
			WatershedParameter param = new WatershedParameter();
			// Only the low water level and border type come from the controls; the high level is
			// kept from the current parameter, so the one loaded from the settings file stays.
			param.WaterLevelLow		= trackSegment.Value;
			if(_watershedParam != null)
				param.WaterLevelHigh	= _watershedParam.WaterLevelHigh;

			if(rdoBorderIsBright.Checked)
				param.BorderIsBright	= 1;
			else
				param.BorderIsBright	= 0;

			return param;
		}

		private void UpdateDisplayImage()
		{
			// Any missing image leaves the preview panel untouched, which is always the case in
			// parameter-only mode.
			if((srcImage == null) || (filterImage == null) || (segmentationImage == null) || (displayImage == null))
				return;

			VsImageData bgImg = null;

			// The background is the filter image when that box is checked, otherwise the untouched
			// source.
			if(checkDispFilter.Checked)
				bgImg = filterImage;
			else
				bgImg = srcImage;

			if(checkDisplaySegment.Checked)
			{
				int		sourceB		= 1;							// èàóùëŒè€âÊëúÇÃëæÇ≥
				int		outPixcel	= 0;							//ÉZÉOÉÅÉìÉgÅEÇ≠ÇŒÇËìÒílâÊëúÇÃãPìx
				// The overlay is blended into displayImage over the whole source size, so every
				// image is assumed to match srcImage dimensions.
				VsiProcessing.VsiLayerBlend(segmentationImage.ImageData, bgImg.ImageData, displayImage.ImageData, 1, sourceB, outPixcel, new Rectangle(0, 0, srcImage.Width, srcImage.Height));
				// With the overlay off, the panel shows the background image itself, which may
				// belong to the caller or to this form.
				previewPanel.ImageData = displayImage;
			}
			else
				previewPanel.ImageData = bgImg;

			previewPanel.UpdateImage();
		}

		private void UpdatePreview()
		{
			// The settings are recorded before processing, so a run that throws still counts as
			// previewed when OK compares.
			_previewParameter = GetDialogItem();
			UpdatePreview(_previewParameter);
		}

		/// <summary>
		/// This public overload does not change _previewParameter, so callers using it directly do
		/// not affect how OK makes its decision.
		/// </summary>
		public void UpdatePreview(WatershedParameter param)
		{
			try
			{
				// The finally block restores the cursor even when processing throws.
				this.Cursor = Cursors.WaitCursor;

				DoProcessing(param);

				// After processing the overlay is switched on so the new segmentation is shown at
				// once.
				checkDisplaySegment.Checked = true;

				UpdateDisplayImage();
			}
			finally
			{
				this.Cursor = Cursors.Default;
			}
		}

		// Add 2012/02/16
		/// <summary>
		/// çXêVÇ≥ÇÍÇΩÉâÉxÉã80É_ÉCÉAÉçÉOÉpÉâÉÅÅ[É^Çï€ë∂Ç∑ÇÈ
		/// </summary>
		private void SaveParameter()
		{
			// 2012/09/19  ÉãÅ[ÉãÇ™à·Ç§ÇÃÇ≈êÆóù
			if (_watershedParam != null)
			{
				// Each value goes into the profile under its own key; reading them back is done by
				// LoadParameter with the same section and keys.
				_profile.SetValue (SEC_NAME, KEY_BORDER_IS_BRIGHT,	_watershedParam.BorderIsBright);
				_profile.SetValue (SEC_NAME, KEY_WATER_LEVEL_LOW,	_watershedParam.WaterLevelLow);
				_profile.SetValue (SEC_NAME, KEY_WATER_LEVEL_HIGH,	_watershedParam.WaterLevelHigh);
			}

			if((srcImage != null) && (segmentationImage != null))				// MOD 2012/02/25
			{
				FormProfiler	fp = new FormProfiler(_profile, this);
				fp.SaveParameter();
			}
		}

		// Add 2012/02/16
		/// <summary>
		/// É_ÉCÉAÉçÉOÉpÉâÉÅÅ[É^ÇÊÇÇÒÇ∏Ç©Çï€ë∂ÉfÅ[É^Çï‘Ç∑
		/// </summary>
		private void LoadParameter()
		{
			// A fresh object is built, so earlier parameter instances are never changed by
			// loading.
			_watershedParam = new WatershedParameter();
			// Missing keys fall back to bright borders and a water level range of 0 to 255.
			_watershedParam.BorderIsBright	= _profile.GetValue(SEC_NAME, KEY_BORDER_IS_BRIGHT,		WatershedParameter.DEF_BORDER_IS_BRIGHT);
			_watershedParam.WaterLevelLow	= _profile.GetValue(SEC_NAME, KEY_WATER_LEVEL_LOW,		WatershedParameter.DEF_WATER_LEVEL_LOW);
			_watershedParam.WaterLevelHigh	= _profile.GetValue(SEC_NAME, KEY_WATER_LEVEL_HIGH,		WatershedParameter.DEF_WATER_LEVEL_HIGH);

			FormProfiler fp = new FormProfiler (_profile, this);
			// Window placement falls back to 100,100 and 1000 by 700 when the settings file holds
			// none.
			fp.LoadParameter (DEF_LEFT, DEF_TOP, DEF_WIDTH, DEF_HEIGHT);
		}

		#region ÇªÇÃëºÅiÉCÉxÉìÉgÉnÉìÉhÉâÅj
		private void buttonOK_Click(object sender, System.EventArgs e)
		{
			bool upd = false;
			// Example: a preview at level 120, then an arrow key moves the track bar to 121
			// without a mouse release; Equals then reports a difference, so OK reruns at 121.
			WatershedParameter param = GetDialogItem();
			// OK reprocesses when nothing was previewed or the controls differ from the previewed
			// settings, so the output always matches what is confirmed.
			if(_previewParameter == null)
			{
				upd = true;
				_watershedParam = param;
			}
			else if(param.Equals(_previewParameter) == false)
			{
				upd = true;
				_watershedParam = param;
			}
			else
			{
				// Settings unchanged since the last preview reuse that preview's parameter object
				// and result, so processing is not run a second time on OK.
				_watershedParam = _previewParameter;
			}
			if(upd)
			{
				// This runs the watershed and redraws before the dialog closes with its OK result.
				UpdatePreview(_watershedParam);
			}

			// Saving runs after _watershedParam holds the confirmed values; only the three
			// watershed keys are written, and window placement is written only when images were
			// supplied.
			SaveParameter();														// ADD 2012/02/16
		}

		private void buttonPreview_Click(object sender, System.EventArgs e)
		{
			UpdatePreview();
		}

		private void buttonElink_Click(object sender, System.EventArgs e)
		{
			// The edge-link dialog receives the current filter image, which is this form's own
			// copy when none was passed in.
			FormEdgeLink dlg = new FormEdgeLink(srcImage, filterImage);
			if(dlg.ShowDialog() == DialogResult.OK)				// MOD 2012/02/13 Åaelink.ShowDialog() != IDOKÅbÇ©ÇÁïœÇ¶ÇΩÅB
			{
				groupSegmentNum.Enabled = true;
				checkDispFilter.Checked		= true;
				checkDisplaySegment.Checked	= false;

				// Accepting the edge-link dialog re-enables the level controls and reprocesses;
				// cancelling disables them and only redraws.
				UpdatePreview();
			}
			else
			{
				groupSegmentNum.Enabled = false;
				checkDispFilter.Checked		= false;
				checkDisplaySegment.Checked	= false;

				UpdateDisplayImage();
			}

			// A form shown with ShowDialog is hidden, not disposed, when it closes, so it is
			// released here.
			dlg.Dispose();		// MOD 2012/02/13	ÉøÅ[ÉNå∏ÇÁÇµÇÃÇΩÇﬂÇ…í«â¡
		}

		/// <summary>
		/// Toggling the background only redraws; no processing is run.
		/// </summary>
		private void checkDispFilter_Click(object sender, System.EventArgs e)
		{
			UpdateDisplayImage();
		}

		/// <summary>
		/// Toggling the overlay redraws using the segmentation already computed.
		/// </summary>
		private void checkDisplaySegment_Click(object sender, System.EventArgs e)
		{
			UpdateDisplayImage();
		}

		/// <summary>
		/// Example: dragging from 254 down to 100 updates the numeric box at each step but runs the
		/// watershed once, at 100, on release.
		/// </summary>
		private void trackSegment_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			UpdatePreview();
		}

		private void trackSegment_ValueChanged(object sender, System.EventArgs e)
		{
			// Only the numeric box is mirrored here; processing waits for the mouse to be released
			// so dragging does not rerun the watershed on every step.
			numericSegment.Value = trackSegment.Value;
		}

		private void numericSegment_Click(object sender, System.EventArgs e)
		{
			// Writing the track bar raises its ValueChanged handler, which writes the same value
			// back to the numeric box, so the two stay in step.
			trackSegment.Value = (int)numericSegment.Value;
			UpdatePreview();
		}
		#endregion

	}
}
