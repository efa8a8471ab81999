/*
 * Estimates remaining time by linear extrapolation from the wall-clock time since Start and the
 * fraction of work done. Start must be called first, because otherwise _start keeps DateTime's
 * default and elapsed time is enormous.
 */
using System;
using System.Collections.Generic;

namespace Talrenia.Common.Conversion
{
    public class ProcessTimeEstimator
    {
        DateTime _start;
        Queue<TimeSpan> _elapsedTimes = new Queue<TimeSpan>();

        public ProcessTimeEstimator()
        {
        }

        public void Start()
        {
            _start = DateTime.Now;
        }

        public TimeSpan EstimateTimeRemaining(int current, int total)
        {
            // No progress yet, or no total, gives zero. This also avoids dividing by a zero
            // fraction.
            if (current == 0 || total == 0)
                return TimeSpan.Zero;

            var elapsed = DateTime.Now - _start;

            var progress = (double)current / total;
            // For example, 25 of 100 done after 10 seconds projects a 40-second total, leaving 30
            // seconds.
            var estimatedTotal = (long)(elapsed.Ticks / progress);
            var estimated = estimatedTotal - elapsed.Ticks;
    
            return TimeSpan.FromTicks(estimated);
        }
    }
}
