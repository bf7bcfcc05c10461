/*
 * Stores Environment.TickCount as a shared static start, and StopTime takes the milliseconds
 * elapsed since the last StartTime.
 */
using System;

namespace MiraTo.Imaging
{
	internal class StopWatch
	{
		private static int _tickCount;

		static StopWatch()
		{}

		public static void StartTime()
		{
			_tickCount = Environment.TickCount;
		}

		public static void StopTime(string message)
		{
			int _count = Environment.TickCount - _tickCount;
		}
	}
}
