/*
 * Wraps an ImagePanel with a scale combo box and plus and minus buttons, and forwards Zoom,
 * ImageData and UpdateImage to that panel. Every scale change goes through
 * comboScale_SelectedIndexChanged. The buttons only move the selected index, and the handler then
 * sets the panel's fit mode and zoom and calls its UpdateImage. Callers set ImageData and then
 * call UpdateImage so the panel sizes its scroll area and repaints.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace MiraTo.Imaging {
	public class PreviewPanel : System.Windows.Forms.UserControl {
		private const int FIT_VIEW_SIZE_INDEX = 0;
		private const int ACTUAL_SIZE_INDEX = 1;
		private System.Windows.Forms.Button buttonMinus;
		private System.Windows.Forms.ComboBox comboScale;
		private System.Windows.Forms.Button buttonPlus;
		private System.Windows.Forms.Panel panelScale;
		private ImagePanel imagePanel;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Combo index i maps to MAG_TABLE[i-2]. Indices 0 (fit) and 1 sit before the table, so 18
		/// items cover 16 entries.
		/// </summary>
		private readonly double[] MAG_TABLE = new double[] {0.06, 0.12, 0.25, 0.33, 0.5, 0.66, 1, 2, 3, 4, 6, 8, 10, 12, 16, 20};

		public PreviewPanel() {
			// このメソッドの中で Windows Form デザイナで必要となるので
			// 修正した InitializeComponent 呼び出しをしてください。
			//
			InitializeComponent();
			// Starts in fit-to-view mode.
			this.comboScale.SelectedIndex = FIT_VIEW_SIZE_INDEX;
			this.imagePanel.AutoZoom = true;
		}

		#region Dispose method
		/// <summary>
		/// 使用されているリソースに後処理を実行します。
		/// </summary>
		protected override void Dispose(bool disposing) {
			if( disposing ) {
				if(components != null) {
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}
		#endregion

		#region Component designer generated code
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。
		/// このメソッドの内容をコード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent() {
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(PreviewPanel));
			this.panelScale = new System.Windows.Forms.Panel();
			this.comboScale = new System.Windows.Forms.ComboBox();
			this.buttonPlus = new System.Windows.Forms.Button();
			this.buttonMinus = new System.Windows.Forms.Button();
			this.imagePanel = new MiraTo.Imaging.ImagePanel();
			this.panelScale.SuspendLayout();
			this.SuspendLayout();
			// 
			// panelScale
			// 
			this.panelScale.AccessibleDescription = resources.GetString("panelScale.AccessibleDescription");
			this.panelScale.AccessibleName = resources.GetString("panelScale.AccessibleName");
			this.panelScale.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("panelScale.Anchor")));
			this.panelScale.AutoScroll = ((bool)(resources.GetObject("panelScale.AutoScroll")));
			this.panelScale.AutoScrollMargin = ((System.Drawing.Size)(resources.GetObject("panelScale.AutoScrollMargin")));
			this.panelScale.AutoScrollMinSize = ((System.Drawing.Size)(resources.GetObject("panelScale.AutoScrollMinSize")));
			this.panelScale.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("panelScale.BackgroundImage")));
			this.panelScale.Controls.Add(this.comboScale);
			this.panelScale.Controls.Add(this.buttonPlus);
			this.panelScale.Controls.Add(this.buttonMinus);
			this.panelScale.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("panelScale.Dock")));
			this.panelScale.Enabled = ((bool)(resources.GetObject("panelScale.Enabled")));
			this.panelScale.Font = ((System.Drawing.Font)(resources.GetObject("panelScale.Font")));
			this.panelScale.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("panelScale.ImeMode")));
			this.panelScale.Location = ((System.Drawing.Point)(resources.GetObject("panelScale.Location")));
			this.panelScale.Name = "panelScale";
			this.panelScale.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("panelScale.RightToLeft")));
			this.panelScale.Size = ((System.Drawing.Size)(resources.GetObject("panelScale.Size")));
			this.panelScale.TabIndex = ((int)(resources.GetObject("panelScale.TabIndex")));
			this.panelScale.Text = resources.GetString("panelScale.Text");
			this.panelScale.Visible = ((bool)(resources.GetObject("panelScale.Visible")));
			// 
			// comboScale
			// 
			this.comboScale.AccessibleDescription = resources.GetString("comboScale.AccessibleDescription");
			this.comboScale.AccessibleName = resources.GetString("comboScale.AccessibleName");
			this.comboScale.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("comboScale.Anchor")));
			this.comboScale.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("comboScale.BackgroundImage")));
			this.comboScale.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("comboScale.Dock")));
			this.comboScale.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboScale.DropDownWidth = 128;
			this.comboScale.Enabled = ((bool)(resources.GetObject("comboScale.Enabled")));
			this.comboScale.Font = ((System.Drawing.Font)(resources.GetObject("comboScale.Font")));
			this.comboScale.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("comboScale.ImeMode")));
			this.comboScale.IntegralHeight = ((bool)(resources.GetObject("comboScale.IntegralHeight")));
			this.comboScale.ItemHeight = ((int)(resources.GetObject("comboScale.ItemHeight")));
			this.comboScale.Items.AddRange(new object[] {
															resources.GetString("comboScale.Items"),
															resources.GetString("comboScale.Items1"),
															resources.GetString("comboScale.Items2"),
															resources.GetString("comboScale.Items3"),
															resources.GetString("comboScale.Items4"),
															resources.GetString("comboScale.Items5"),
															resources.GetString("comboScale.Items6"),
															resources.GetString("comboScale.Items7"),
															resources.GetString("comboScale.Items8"),
															resources.GetString("comboScale.Items9"),
															resources.GetString("comboScale.Items10"),
															resources.GetString("comboScale.Items11"),
															resources.GetString("comboScale.Items12"),
															resources.GetString("comboScale.Items13"),
															resources.GetString("comboScale.Items14"),
															resources.GetString("comboScale.Items15"),
															resources.GetString("comboScale.Items16"),
															resources.GetString("comboScale.Items17")});
			this.comboScale.Location = ((System.Drawing.Point)(resources.GetObject("comboScale.Location")));
			this.comboScale.MaxDropDownItems = ((int)(resources.GetObject("comboScale.MaxDropDownItems")));
			this.comboScale.MaxLength = ((int)(resources.GetObject("comboScale.MaxLength")));
			this.comboScale.Name = "comboScale";
			this.comboScale.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("comboScale.RightToLeft")));
			this.comboScale.Size = ((System.Drawing.Size)(resources.GetObject("comboScale.Size")));
			this.comboScale.TabIndex = ((int)(resources.GetObject("comboScale.TabIndex")));
			this.comboScale.Text = resources.GetString("comboScale.Text");
			this.comboScale.Visible = ((bool)(resources.GetObject("comboScale.Visible")));
			this.comboScale.SelectedIndexChanged += new System.EventHandler(this.comboScale_SelectedIndexChanged);
			// 
			// buttonPlus
			// 
			this.buttonPlus.AccessibleDescription = resources.GetString("buttonPlus.AccessibleDescription");
			this.buttonPlus.AccessibleName = resources.GetString("buttonPlus.AccessibleName");
			this.buttonPlus.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("buttonPlus.Anchor")));
			this.buttonPlus.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("buttonPlus.BackgroundImage")));
			this.buttonPlus.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("buttonPlus.Dock")));
			this.buttonPlus.Enabled = ((bool)(resources.GetObject("buttonPlus.Enabled")));
			this.buttonPlus.FlatStyle = ((System.Windows.Forms.FlatStyle)(resources.GetObject("buttonPlus.FlatStyle")));
			this.buttonPlus.Font = ((System.Drawing.Font)(resources.GetObject("buttonPlus.Font")));
			this.buttonPlus.Image = ((System.Drawing.Image)(resources.GetObject("buttonPlus.Image")));
			this.buttonPlus.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("buttonPlus.ImageAlign")));
			this.buttonPlus.ImageIndex = ((int)(resources.GetObject("buttonPlus.ImageIndex")));
			this.buttonPlus.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("buttonPlus.ImeMode")));
			this.buttonPlus.Location = ((System.Drawing.Point)(resources.GetObject("buttonPlus.Location")));
			this.buttonPlus.Name = "buttonPlus";
			this.buttonPlus.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("buttonPlus.RightToLeft")));
			this.buttonPlus.Size = ((System.Drawing.Size)(resources.GetObject("buttonPlus.Size")));
			this.buttonPlus.TabIndex = ((int)(resources.GetObject("buttonPlus.TabIndex")));
			this.buttonPlus.Text = resources.GetString("buttonPlus.Text");
			this.buttonPlus.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("buttonPlus.TextAlign")));
			this.buttonPlus.Visible = ((bool)(resources.GetObject("buttonPlus.Visible")));
			this.buttonPlus.Click += new System.EventHandler(this.buttonPlus_Click);
			// 
			// buttonMinus
			// 
			this.buttonMinus.AccessibleDescription = resources.GetString("buttonMinus.AccessibleDescription");
			this.buttonMinus.AccessibleName = resources.GetString("buttonMinus.AccessibleName");
			this.buttonMinus.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("buttonMinus.Anchor")));
			this.buttonMinus.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("buttonMinus.BackgroundImage")));
			this.buttonMinus.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("buttonMinus.Dock")));
			this.buttonMinus.Enabled = ((bool)(resources.GetObject("buttonMinus.Enabled")));
			this.buttonMinus.FlatStyle = ((System.Windows.Forms.FlatStyle)(resources.GetObject("buttonMinus.FlatStyle")));
			this.buttonMinus.Font = ((System.Drawing.Font)(resources.GetObject("buttonMinus.Font")));
			this.buttonMinus.Image = ((System.Drawing.Image)(resources.GetObject("buttonMinus.Image")));
			this.buttonMinus.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("buttonMinus.ImageAlign")));
			this.buttonMinus.ImageIndex = ((int)(resources.GetObject("buttonMinus.ImageIndex")));
			this.buttonMinus.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("buttonMinus.ImeMode")));
			this.buttonMinus.Location = ((System.Drawing.Point)(resources.GetObject("buttonMinus.Location")));
			this.buttonMinus.Name = "buttonMinus";
			this.buttonMinus.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("buttonMinus.RightToLeft")));
			this.buttonMinus.Size = ((System.Drawing.Size)(resources.GetObject("buttonMinus.Size")));
			this.buttonMinus.TabIndex = ((int)(resources.GetObject("buttonMinus.TabIndex")));
			this.buttonMinus.Text = resources.GetString("buttonMinus.Text");
			this.buttonMinus.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("buttonMinus.TextAlign")));
			this.buttonMinus.Visible = ((bool)(resources.GetObject("buttonMinus.Visible")));
			this.buttonMinus.Click += new System.EventHandler(this.buttonMinus_Click);
			// 
			// imagePanel
			// 
			this.imagePanel.AccessibleDescription = resources.GetString("imagePanel.AccessibleDescription");
			this.imagePanel.AccessibleName = resources.GetString("imagePanel.AccessibleName");
			this.imagePanel.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("imagePanel.Anchor")));
			this.imagePanel.AutoScroll = ((bool)(resources.GetObject("imagePanel.AutoScroll")));
			this.imagePanel.AutoScrollMargin = ((System.Drawing.Size)(resources.GetObject("imagePanel.AutoScrollMargin")));
			this.imagePanel.AutoScrollMinSize = ((System.Drawing.Size)(resources.GetObject("imagePanel.AutoScrollMinSize")));
			this.imagePanel.AutoZoom = false;
			this.imagePanel.BackColor = System.Drawing.SystemColors.ControlDark;
			this.imagePanel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("imagePanel.BackgroundImage")));
			this.imagePanel.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("imagePanel.Dock")));
			this.imagePanel.Enabled = ((bool)(resources.GetObject("imagePanel.Enabled")));
			this.imagePanel.Font = ((System.Drawing.Font)(resources.GetObject("imagePanel.Font")));
			this.imagePanel.ImageData = null;
			this.imagePanel.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("imagePanel.ImeMode")));
			this.imagePanel.Location = ((System.Drawing.Point)(resources.GetObject("imagePanel.Location")));
			this.imagePanel.Name = "imagePanel";
			this.imagePanel.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("imagePanel.RightToLeft")));
			this.imagePanel.Size = ((System.Drawing.Size)(resources.GetObject("imagePanel.Size")));
			this.imagePanel.TabIndex = ((int)(resources.GetObject("imagePanel.TabIndex")));
			this.imagePanel.Visible = ((bool)(resources.GetObject("imagePanel.Visible")));
			this.imagePanel.Zoom = 1;
			// 
			// PreviewPanel
			// 
			this.AccessibleDescription = resources.GetString("$this.AccessibleDescription");
			this.AccessibleName = resources.GetString("$this.AccessibleName");
			this.AutoScroll = ((bool)(resources.GetObject("$this.AutoScroll")));
			this.AutoScrollMargin = ((System.Drawing.Size)(resources.GetObject("$this.AutoScrollMargin")));
			this.AutoScrollMinSize = ((System.Drawing.Size)(resources.GetObject("$this.AutoScrollMinSize")));
			this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
			this.Controls.Add(this.imagePanel);
			this.Controls.Add(this.panelScale);
			this.Enabled = ((bool)(resources.GetObject("$this.Enabled")));
			this.Font = ((System.Drawing.Font)(resources.GetObject("$this.Font")));
			this.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("$this.ImeMode")));
			this.Location = ((System.Drawing.Point)(resources.GetObject("$this.Location")));
			this.Name = "PreviewPanel";
			this.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("$this.RightToLeft")));
			this.Size = ((System.Drawing.Size)(resources.GetObject("$this.Size")));
			this.panelScale.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		#region Zoom property
		/// <summary>
		/// Writes go straight to the inner panel and leave the combo box selection unchanged.
		/// </summary>
		public double Zoom {
			set { this.imagePanel.Zoom = value; }
			get { return(this.imagePanel.Zoom); }
		}
		#endregion

		#region ImageData property
		/// <summary>
		/// Storing an image does not repaint by itself, so call UpdateImage afterwards.
		/// </summary>
		public VsImageData ImageData {
			set { this.imagePanel.ImageData = value; }
			get { return( this.imagePanel.ImageData ); }
		}
		#endregion

		public void UpdateImage() {
			this.imagePanel.UpdateImage();
		}

		#region Event handlers
		private void comboScale_SelectedIndexChanged(object sender, System.EventArgs e) {
			if( this.comboScale.SelectedIndex == FIT_VIEW_SIZE_INDEX ) {
				this.imagePanel.AutoZoom = true;
			}
			else {
				this.imagePanel.AutoZoom = false;
			}
			// Index 1 shows at 1.0 and does not read the table.
			if( this.comboScale.SelectedIndex == ACTUAL_SIZE_INDEX ) {
				this.imagePanel.Zoom = 1.0;
			}
			else {
				// For index 0, i-2 is -2. The exception is swallowed and Zoom keeps its previous
				// value, which fit mode ignores.
				try {
					this.imagePanel.Zoom = MAG_TABLE[this.comboScale.SelectedIndex-2];
				}
				catch {
				}
			}
			// UpdateImage resets the scroll extent to the zoomed image size, scrolls back to the
			// origin and repaints. It returns early when no image is set.
			this.imagePanel.UpdateImage();
		}

		private void buttonPlus_Click(object sender, System.EventArgs e) {
			int index = this.comboScale.SelectedIndex;
			// Plus steps only within the table range and stops at the last item. It does nothing
			// in fit mode or at index 1.
			if( index == FIT_VIEW_SIZE_INDEX ||
				index == ACTUAL_SIZE_INDEX ||
				index == this.comboScale.Items.Count-1 ) {
				return;
			}
			else {
				// Setting the index raises the selection handler, which applies the zoom: index 8
				// (zoom 1.0) becomes 9, which reads MAG_TABLE[7], zoom 2.0.
				this.comboScale.SelectedIndex = index+1;
				return;
			}
		}

		private void buttonMinus_Click(object sender, System.EventArgs e) {
			int index = this.comboScale.SelectedIndex;
			// Index 2 holds the smallest table entry, 0.06, so minus stops there.
			if( index == FIT_VIEW_SIZE_INDEX ||
				index == ACTUAL_SIZE_INDEX ||
				index == 2 ) {
				return;
			}
			else {
				this.comboScale.SelectedIndex = index-1;
				return;
			}
		}
		#endregion
	}
}
