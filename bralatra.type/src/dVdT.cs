/*
 * Estimates how fast a value changes per second of local clock time: each Update divides the
 * change since the last accepted sample by the seconds elapsed. Example: 10 and then 16 two
 * seconds later give Current = 3.
 */
using System;
namespace bralatra.type
{
	public class dVdT
	{
		private DateTime lastTimestamp;
		private double lastValue;

		public double Current { get; private set; }

		public double LastValue => lastValue;
		public DateTime LastTimeStamp => lastTimestamp;

		public dVdT()
		{
			// MinValue makes the first elapsed time huge, so the first Current comes out near
			// zero.
			lastTimestamp = DateTime.MinValue;
			lastValue = 0.0;
		}

		public void Update(double value)
		{
			DateTime now = DateTime.Now;
		
			double elapsed = (now-lastTimestamp).TotalSeconds;

			// When no time has passed since the last sample, the call is skipped entirely, which
			// keeps the previous Current and sample and avoids dividing by zero.
			if(Math.Abs(elapsed) > double.Epsilon)
            {
				double diff = value - lastValue;

				Current = diff / elapsed;

				lastTimestamp = now;
				lastValue = value;
			}

		}

	}
}
