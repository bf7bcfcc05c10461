/*
 * Holds the three integer settings for the watershed segmentation, starting from the DEF_
 * constants. Only WaterLevelLow is clamped, to 0..254. BorderIsBright and WaterLevelHigh are
 * stored as given. Two instances with the same three values are Equal and hash alike.
 */
using System;

namespace MiraTo.Imaging.Processing {
	public class WatershedParameter {
		#region begin constant difinition

		#region Border is Bright
		public const int DEF_BORDER_IS_BRIGHT = 1;
		#endregion

		#region Water Level low
		public const int DEF_WATER_LEVEL_LOW = 0;
		public const int MIN_WATER_LEVEL_LOW = 0;
		public const int MAX_WATER_LEVEL_LOW = 254;
		#endregion

		#region Water Level high
		public const int DEF_WATER_LEVEL_HIGH = 255;
		#endregion
		#endregion

		#region Begin member variables
		int iBorderIsBright = WatershedParameter.DEF_BORDER_IS_BRIGHT;

		int iWaterLevelLow	 = WatershedParameter.DEF_WATER_LEVEL_LOW;
		int iWaterLevelHigh  = WatershedParameter.DEF_WATER_LEVEL_HIGH;
		#endregion

		#region constructor
		public WatershedParameter() {
		}

		/// <summary>
		/// Assigns through the properties, so low is clamped here too. Its clamp does not depend on
		/// high, so the assignment order has no effect.
		/// </summary>
		public WatershedParameter( int borderIsBright, int low, int high ) {
			this.BorderIsBright = borderIsBright;
			this.WaterLevelHigh = high;
			this.WaterLevelLow  = low;
		}
		#endregion

		#region BorderIsBright property
		public int BorderIsBright {
			get { return this.iBorderIsBright; }
			set { this.iBorderIsBright = value; }
		}
		#endregion

		#region WaterLevelLow property
		public int WaterLevelLow {
			get { return this.iWaterLevelLow; }
			set { 
				int val = value;
				// Upper bound first, then lower: 300 becomes 254, and -5 becomes 0.
				val = Math.Min( val, WatershedParameter.MAX_WATER_LEVEL_LOW );
				val = Math.Max( val, WatershedParameter.MIN_WATER_LEVEL_LOW );
				this.iWaterLevelLow = val;
			}
		}
		#endregion

		#region WaterLevelHigh property
		public int WaterLevelHigh {
			get { return this.iWaterLevelHigh; }
			set { this.iWaterLevelHigh = value; }
		}
		#endregion

		#region Equals and GetHashCode methods
		public override bool Equals(object obj) {
			bool ret = false;
			// Null and other types fail this test, so they compare unequal.
			if( obj is WatershedParameter ) {
				WatershedParameter other = (WatershedParameter)obj;
				if( this.BorderIsBright == other.BorderIsBright &&
					this.WaterLevelLow == other.WaterLevelLow &&
					this.WaterLevelHigh == other.WaterLevelHigh ) {
					ret = true;
				}
			}
			else {
				ret = false;
			}
			return( ret );
		}
		                
		public override int GetHashCode() {
			// Shifts spread the values over separate bytes while each stays below 256. The
			// defaults give 1 ^ 0 ^ (255 << 16) = 16711681.
			return( this.BorderIsBright ^ (this.WaterLevelLow << 8) ^ (this.WaterLevelHigh << 16) );
		}
		#endregion

		internal void TraceParamters() {
		}
	}
}
