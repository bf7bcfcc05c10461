/*
 * Shows a VsImageData picture in a scrollable WinForms control by drawing through raw GDI calls.
 * Callers set ImageData, Zoom and AutoZoom, then call UpdateImage, which sizes the scroll area and
 * queues a repaint. On each paint, DrawImg builds an off-screen bitmap the size of the client area
 * and fills it with BackColor. It then either fits the whole image to the panel with its aspect
 * ratio kept, or draws the scrolled window of the image at dZoom scale. Finally it copies the
 * bitmap to the screen in one BitBlt.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MiraTo.Imaging {
	/// <summary>
	/// Overlays a 32-bit code on its bytes, so on little-endian hardware code equals R | G&lt;&lt;8
	/// | B&lt;&lt;16, the GDI COLORREF layout; e.g. R=255, G=128, B=0 gives 33023.
	/// </summary>
	[StructLayout(LayoutKind.Explicit)]
		internal struct ColorRef {
		[FieldOffset(0)]
		public uint code;

		[FieldOffset(0)]
		public byte red;

		[FieldOffset(1)]
		public byte green;

		[FieldOffset(2)]
		public byte blue;

		/// <summary>
		/// A new ColorRef starts zeroed, so this high byte stays 0 unless written.
		/// </summary>
		[FieldOffset(3)]
		byte dummy;

		public void PrintValues() {
			Console.WriteLine( "code={0}, (R, G, B)=({1}, {2}, {3})", this.code, this.red, this.green, this.blue );
		}
	}

	public class ImagePanel : System.Windows.Forms.UserControl {
		#region begin member variables
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		
		/// <summary>
		/// Scale factor that is applied only when bAutoZoom is false; in fit mode the client size
		/// decides the scale instead.
		/// </summary>
		private double dZoom = 1.0;
		private bool bAutoZoom = false;
		private VsImageData imageData = null;
		#endregion

		#region constructor and destructor
		public ImagePanel() {
			// このメソッドの中で Windows Form デザイナで必要となるので
			// 修正した InitializeComponent 呼び出しをしてください。
			//
			this.InitializeComponent();
		}
		#endregion
		#region Zoom property
		/// <summary>
		/// Setting Zoom only stores the value; the scroll extent and the picture change only after
		/// UpdateImage is called.
		/// </summary>
		public double Zoom {
			set { this.dZoom = value; }
			get { return(this.dZoom); }
		}
		#endregion
		
		#region ImageData property
		/// <summary>
		/// Like Zoom, assigning an image neither resizes the scroll area nor repaints; call
		/// UpdateImage afterwards.
		/// </summary>
		public VsImageData ImageData {
			set { this.imageData = value; }
			get { return( this.imageData ); }
		}
		#endregion

		#region AutoZoom property
		public bool AutoZoom {
			set { this.bAutoZoom = value; }
			get { return( this.bAutoZoom ); }
		}
		#endregion

		public void UpdateImage() {
			this.UpdateZoom();
		}

		public void ClearImage() {
			this.ImageData = null;
			this.Invalidate();
		}
		#region Dispose method
		/// <summary>
		/// 使用されているリソースに後処理を実行します。
		/// </summary>
		protected override void Dispose(bool disposing) {
			if( disposing ) {
				if(components != null)	{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}
		#endregion

		#region OnPaint methods
		/// <summary>
		/// With no image, the background is painted explicitly here, because the override below
		/// suppresses automatic background painting.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e) {
   			if( this.imageData == null ) {
				base.OnPaintBackground(e);
				return;
			}
			IntPtr hDC = System.IntPtr.Zero;
			try
			{
				hDC = e.Graphics.GetHdc();
				DrawImg(hDC);
			}
			finally
			{
				// Releases the HDC before base.OnPaint so Paint handlers get a usable Graphics,
				// even if DrawImg throws.
				if (hDC != System.IntPtr.Zero) e.Graphics.ReleaseHdc(hDC);
			}

			base.OnPaint (e);
		}

		/// <summary>
		/// Left empty so the window is not erased before DrawImg, which covers the whole client
		/// area itself.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs pevent) {
			// do nothing
		}
		#endregion

		#region DrawImage methods
		private void DrawImg(IntPtr hDC) {
			IntPtr hMemDC	    = System.IntPtr.Zero;
			IntPtr hMemBitmap = System.IntPtr.Zero;
			
			try {
				if(null != imageData ) {
					int imgWidth	= imageData.Width;
					int imgHeight	= imageData.Height;
					int xScroll = this.AutoScrollPosition.X;
					int yScroll = this.AutoScrollPosition.Y;

					//縮小／拡大した長さ
					uint nX = (uint)(dZoom * imgWidth );
					uint nY = (uint)(dZoom * imgHeight);

					Rectangle clientRect = ClientRectangle;

					//
					//ダブルバッファ描画用の新しいデバイスコンテキストの作成
					//
					hMemDC = GDI32.CreateCompatibleDC(hDC);
					// Each early return still reaches the finally block, which deletes whatever
					// was created so far.
					if (hMemDC == System.IntPtr.Zero) return;
			
					//オフスクリーン描画用の新しいビットマップの作成
					hMemBitmap = GDI32.CreateCompatibleBitmap(hDC, clientRect.Width, clientRect.Height);
					if (hMemBitmap == System.IntPtr.Zero) return;
					
					// Store the old bitmap
					IntPtr hOldMemBitmap = GDI32.SelectObject(hMemDC, hMemBitmap);
					if (hOldMemBitmap == System.IntPtr.Zero) return;
			
					ColorRef bgColor = new ColorRef();
					Color backColor = this.BackColor;
					bgColor.blue = backColor.B;
					bgColor.red = backColor.R;
					bgColor.green = backColor.G;
					IntPtr hBgBrush = (IntPtr)(GDI32.CreateSolidBrush((int)bgColor.code));
					IntPtr hOldBgBrush = GDI32.SelectObject(hMemDC, hBgBrush);
					// Drawn 10 pixels past every edge, so the outline from the DC's pen falls
					// outside the bitmap and only the brush fill shows.
					GDI32.Rectangle(hMemDC, -10, -10, clientRect.Width + 10, clientRect.Height + 10);
					GDI32.SelectObject(hMemDC, hOldBgBrush);
					GDI32.DeleteObject(hBgBrush);

					//イメージサイズの設定
					GDI32.SetStretchBltMode(hMemDC, (int)GDI32.StretchMode.COLORONCOLOR);

					if( bAutoZoom ) {
						this.AutoScroll = false;
						int srXPos = 0;
						int srYPos = 0;
						int srWidth = imgWidth;
						int srHeight = imgHeight;
						int xDest;
						int yDest;
						int destWidth;
						int destHeight;
						//Aspect比を求める
						double dImgAspect = (double)imgWidth / (double)imgHeight;
						double dClientAspect = (double)clientRect.Width / (double)clientRect.Height;
						if( dImgAspect < 0 ) {
							return;
						}
						// Image 400x200 (aspect 2) in a 300x300 client (aspect 1): 1 < 2, so dest
						// is 300x150 at y=75. Image 100x200 (aspect 0.5) takes the else branch:
						// dest is 150x300 at x=75.
						if( dClientAspect < dImgAspect ) {
							// 横長の長方形
							destWidth = clientRect.Width;
							destHeight = (int)(clientRect.Width / dImgAspect);
							xDest = 0;
							yDest = (int)((clientRect.Height - destHeight)/2.0);
						}
						else {
							// 縦長の長方形
							destWidth = (int)(clientRect.Height * dImgAspect);
							destHeight = clientRect.Height;
							xDest = (int)((clientRect.Width - destWidth)/2.0);
							yDest = 0;
						}
						imageData.StretchDIBits(hMemDC, xDest, yDest, destWidth, destHeight, srXPos, srYPos, srWidth, srHeight);
					}
					else {
						this.AutoScroll = true;
						// AutoScrollPosition is negative when scrolled, so negating it and
						// dividing by zoom gives the first visible source column.
						int srXPos = (int)(-xScroll/dZoom);
						// DIB rows count from the bottom, so the source Y is measured upward. For
						// image height 1000, zoom 1, client 300 and scroll -100, the result is
						// 1000 - 300 - 100 - 1 = 599.
						int srYPos = (int)(this.AutoScrollMinSize.Height/dZoom) - (int)(clientRect.Height/dZoom) + (int)(yScroll/dZoom)-1;//BMP reverse disply!
						// The +1 covers a partly visible pixel lost when the division is
						// truncated.
						int srWidth = (int)(clientRect.Width/dZoom)+1;
						int srHeight = (int)(clientRect.Height/dZoom)+1;
						int xDest=0;
						int yDest=0;
						int destWidth = (int)(srWidth*dZoom);
						int destHeight = (int)(srHeight*dZoom);
						// Centers an image narrower than the client: nX=200 in a 300-wide client
						// gives xDest=50.
						if( nX < clientRect.Width ) {
							xDest = (int)((clientRect.Width - nX)/2);
						}
						if( nY < clientRect.Height ) {
							yDest = (int)((clientRect.Height - nY)/2);
						}
						imageData.StretchDIBits(hMemDC, xDest, yDest, destWidth, destHeight,
							srXPos, srYPos, srWidth, srHeight);
					}
					
					//オフスクリーンビットマップを実画面に転送・描画
					GDI32.BitBlt(hDC, 0, 0, clientRect.Width, clientRect.Height, hMemDC, 0, 0, GDI32.SRCCOPY);
			
					//旧オフスクリーンビットマップの復帰
					GDI32.SelectObject(hMemDC, hOldMemBitmap);
				}
			}
			finally {
				if (hMemBitmap != System.IntPtr.Zero) GDI32.DeleteObject(hMemBitmap);
				if (hMemDC != System.IntPtr.Zero) GDI32.DeleteDC(hMemDC);
			}
		}
		#endregion

		/// <summary>
		/// 同倍で表示する
		/// </summary>
		private void	Zoom100() {
		
			if( this.imageData == null ) {
				return;
			}
			this.AutoScrollMinSize = this.imageData.Size;

			this.AutoScrollPosition = new System.Drawing.Point(0,0);
			this.dZoom = 1.0;
			this.Invalidate();
		}
		
		/// <summary>
		/// scale factorからZoom処理を行う
		/// </summary>
		private void	UpdateZoom() {
			if( this.imageData == null ) {
				return;
			}
			// Scroll extent is the scaled image size, e.g. width 640 at zoom 1.5 gives 960.
			this.AutoScrollMinSize = new System.Drawing.Size((int)(this.imageData.Width * this.dZoom), (int)(this.imageData.Height * this.dZoom));
			this.AutoScrollPosition = new System.Drawing.Point(0,0);
			this.Invalidate();
		}
		#region Event handlers
		/// <summary>
		/// Fit-mode scaling and centering depend on the client size, so every resize needs a full
		/// repaint.
		/// </summary>
		private void ImagePanel_Resize(object sender, System.EventArgs e) {
			this.Invalidate();
		}
		#endregion

		#region Component designer generated code
		/// <summary>
		/// Windows Form デザイナのサポートに必要なメソッドです。
		/// このメソッドの内容をコード エディタで修正しないでください。
		/// </summary>
		private void InitializeComponent() {
			// 
			// ImagePanel
			// 
			this.AutoScroll = true;
			this.BackColor = System.Drawing.SystemColors.ControlDark;
			this.Name = "ImagePanel";
			this.Size = new System.Drawing.Size(328, 312);
			this.Resize += new System.EventHandler(this.ImagePanel_Resize);

		}
		#endregion
	}
}
