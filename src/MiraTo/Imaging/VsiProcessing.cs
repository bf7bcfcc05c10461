/*
 * Declares VSImaging.dll processing exports: edge and template filters, template searches, pattern
 * matching, overlap detection, feature tracking, circuit-simulation filtering, watershed
 * segmentation and layer blending. Most take image-data pointers such as VsImageData.ImageData,
 * while VsiRealTimeDetectOverlap takes DIB handles. Each returns an int and passes results back
 * through out parameters. System.Drawing.Rectangle arguments are passed by value as four ints (X,
 * Y, Width, Height), so the native side receives a width and height, not right and bottom edges.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace MiraTo.Imaging 
{
	public class VsiProcessing
	{
		/// <summary>
		/// The native code writes the offset between the two images and a correlation-map pointer
		/// into the out parameters.
		/// </summary>
		[ DllImport( "VSImaging.dll", CallingConvention=CallingConvention.StdCall ) ]
		public static extern int VsiPatternMatching(	IntPtr pSrcImageData1, IntPtr pSrcImageData2, Rectangle srcRect1, 
														Rectangle srcRect2, int templateWidth, int skip, 
														out Point interOffset, out IntPtr correlationMap);

		[ DllImport( "VSImaging.dll", CallingConvention=CallingConvention.StdCall ) ]
		public static extern int VsiTransformRGBtoGray(IntPtr pSrcImage, IntPtr pDstImage);

		[ DllImport( "VSImaging.dll", CallingConvention=CallingConvention.StdCall ) ]
		public static extern int VsiFilteringSobel(IntPtr pSrcImage, IntPtr pDstImage, Rectangle rect);

		[ DllImport( "VSImaging.dll", CallingConvention=CallingConvention.StdCall ) ]
		public static extern int VsiFilteringAgenValue(IntPtr pSrcImage, IntPtr pDstImage, int halfTemplateSize);

		[ DllImport( "VSImaging.dll", CallingConvention=CallingConvention.StdCall ) ]
		public static extern int VsiFilteringLoG(IntPtr pSrcImage, IntPtr pDstImage, Rectangle rect, int samplingRange);

		[ DllImport( "VSImaging.dll", CallingConvention=CallingConvention.StdCall ) ]
		public static extern int VsiSearchTemplateArea(IntPtr pSrcImage, Rectangle roi, 
														int templateSize, out Point maxPoint);
		
		[ DllImport( "VSImaging.dll", CallingConvention=CallingConvention.StdCall ) ]
		public static extern int VsiSearchTemplateAreaAgenValue(IntPtr pSrcImage, Rectangle roi, 
																int halfTemplateSize, int featureNum, out IntPtr featureList);

		/// <summary>
		/// Uses VsiRect rather than System.Drawing.Rectangle, unlike the Rectangle-based calls
		/// above.
		/// </summary>
		[ DllImport( "VSImaging.dll", CallingConvention=CallingConvention.StdCall ) ]
		public static extern int VsiGetOverlapRect(VsiRect rect1, VsiRect rect2, out VsiRect overlapRect);

		[ DllImport( "VSImaging.dll", CallingConvention=CallingConvention.StdCall ) ]
		public static extern int VsiAutoOverlapDetect(	IntPtr pBottomImageData, IntPtr pTopImageData, VsiPoint topOnBottom,
														int frameWidth, int frameHeight, out VsiPoint topOffset, out IntPtr correlationMap);
		
		/// <summary>
		/// Takes DIB handles, not image-data pointers, and returns the offset through an integer
		/// Point.
		/// </summary>
		[ DllImport( "VSImaging.dll", CallingConvention=CallingConvention.StdCall ) ]
		public static extern int VsiRealTimeDetectOverlap(IntPtr hPreviousDIB, IntPtr hLiveDIB, int direction, out Point offset);

		[ DllImport( "VSImaging.dll", CallingConvention=CallingConvention.StdCall ) ]
		public static extern int VsiRealTimeSearchTemplateArea(IntPtr pSrcImage, VsiRect roi, 
																int templateSize, out VsiPoint maxPoint);

		/// <summary>
		/// The offset is returned as a PointF, so it can hold a fractional pixel shift.
		/// </summary>
		[ DllImport( "VSImaging.dll", CallingConvention=CallingConvention.StdCall ) ]
		public static extern int VsiFeatureTracking(IntPtr pPreviousImage, IntPtr pRecentImage,
													int minDistance, int windowWidth, int windowHeight,
													int subSampling, int pyramidLevels, out PointF offset);

		[ DllImport( "VSImaging.dll", CallingConvention=CallingConvention.StdCall ) ]
		public static extern int VsiCircuitSimulationFilter(IntPtr pSrcImage, IntPtr pDstImage, Rectangle rect,
													int blockSize, int frameSize, int inflectionPoint,
													int Tl, int Th, int nLoop, int invert);

		/// <summary>
		/// bBorderIsBright, like bEnableTrans and invert below, is an int flag rather than a
		/// managed bool.
		/// </summary>
		[ DllImport( "VSImaging.dll", CallingConvention=CallingConvention.StdCall ) ]
		public static extern int VsiWatershedSegmentation(IntPtr pSrcImage, IntPtr pDstImage, int nHeightMin, int nHeightMax, int bBorderIsBright);

		[ DllImport( "VSImaging.dll", CallingConvention=CallingConvention.StdCall ) ]
		public static extern int VsiWatershedOverlayToBinary(IntPtr pSegmentationImage, IntPtr pDstImage);

		/// <summary>
		/// opacity is passed as a double.
		/// </summary>
		[ DllImport( "VSImaging.dll", CallingConvention=CallingConvention.StdCall ) ]
		public static extern int VsiLayerBlend(IntPtr pTopImage, IntPtr pBottomImage, IntPtr pDstImage, 
												double opacity, int bEnableTrans, int transparent,
												Rectangle rect);
	}
}
