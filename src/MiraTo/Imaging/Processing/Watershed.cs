namespace MiraTo.Imaging.Processing {
	public class Watershed {
		private WatershedParameter parameter;

		public Watershed() {
		}

		public WatershedParameter Parameter {
			get {
				return this.parameter;
			}
			set {
				this.parameter = value;
			}
		}

		/// <summary>
		/// Runs segmentation on filterImage, then blends the segmentation over srcImage into
		/// displayImage. Returns false if Parameter or any image is null or either native call
		/// returns 0.
		/// </summary>
		public bool DoProcessing(VsImageData srcImage, VsImageData filterImage, VsImageData segmentationImage, VsImageData displayImage) {
			bool ret = false;
			if( this.parameter == null )
				return( ret );
			this.parameter.TraceParamters();
			if( srcImage != null && filterImage != null && segmentationImage != null && displayImage != null ) {
				double dAlpha = 1.0;
				int iBlendOp = 1;
				int iBlendFlag = 0;
				// The && short-circuits, so the blend runs only when segmentation succeeded.
				if( VsiProcessing.VsiWatershedSegmentation(filterImage.ImageData, segmentationImage.ImageData, 
					this.parameter.WaterLevelLow , this.parameter.WaterLevelHigh ,
					this.parameter.BorderIsBright ) != 0 &&
					VsiProcessing.VsiLayerBlend(segmentationImage.ImageData, srcImage.ImageData, displayImage.ImageData, dAlpha, iBlendOp, iBlendFlag, new System.Drawing.Rectangle(0, 0, srcImage.Width, srcImage.Height) ) != 0 ) {
					ret = true;
				}
			}
			
			return( ret );
		}
	}
}
