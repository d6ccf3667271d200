using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace EthernetPacketGenerator {
    /// <summary>
    /// High resolution clock, using the QueryPerformanceCounter and QueryPerformanceFrequency
    /// APIs.
    /// </summary>
    public static class HighResolutionClock {
        /// <summary>
        /// The frequency of the high resolution timer in ticks per second.
        /// </summary>
        private static long sm_iTickFrequency;
        /// <summary>
        /// The resolution of the high resolution clock (i.e. the number of ticks the clock needs to
        /// advance for the next time advance).
        /// </summary>
        private static long sm_iResolution;
        /// <summary>
        /// An <see cref="long"/> <see cref="DateTime.Ticks">number of ticks</see> based on the
        /// system clock which the high resolution clock can be offset by.
        /// </summary>
        private static long sm_iTickOffset;

        // Bring in the Windows API functions needed
        [DllImport("kernel32", EntryPoint = "QueryPerformanceCounter")]
        private static extern uint QueryPerformanceCounter(ref long t);
        [DllImport("kernel32", EntryPoint = "QueryPerformanceFrequency")]
        private static extern uint QueryPerformanceFrequency(ref long t);

        /// <summary>
        /// A <see cref="long"/> number of ticks representing the current time as determined by
        /// this high resolution clock.
        /// </summary>
        public static long NowTicks {
            get {
                // Make sure the counters are supported
                if (sm_iTickFrequency == 0) {
                    // The frequency is read once in the static constructor; zero means
                    // QueryPerformanceFrequency reported no counter, so every reading of the clock
                    // fails here, including the ones the constructor itself takes.
                    throw new NotSupportedException("The high resolution timer is not supported " +
                        "on this system.");
                }

                // Query the current value of the counter
                long iTickCount = 0;
                // The return value is ignored, so a failed query leaves the count at zero.
                QueryPerformanceCounter(ref iTickCount);
                // Convert it to the system DateTime.Ticks time base
                long iNowTicks = (long)((iTickCount / ((float)sm_iTickFrequency / (double)TimeSpan.TicksPerSecond)));
                // Done
                return iNowTicks;
            }
        }

        /// <summary>
        /// A <see cref="DateTime"/> representing the current time as determined by this high
        /// resolution clock.
        /// </summary>
        public static DateTime Now {
            get { return new DateTime(NowTicks - sm_iTickOffset); }
        }

        /// <summary>
        /// The resolution of the high resolution clock (i.e. the number of ticks the clock needs to
        /// advance for the next time advance).
        /// </summary>
        public static long Resolution { get { return sm_iResolution; } }

        /// <summary>
        /// The frequency of the high resolution timer in ticks per second.
        /// </summary>
        public static long Frequency { get { return sm_iTickFrequency; } }

        /// <summary>
        /// Static constructor.
        /// </summary>
        static HighResolutionClock() {
            // Get the counter frequency
            sm_iTickFrequency = 0;
            // Left at zero if the call fails, which makes NowTicks throw from then on.
            QueryPerformanceFrequency(ref sm_iTickFrequency);

            // Raise our thread priority to help minimise the jitter when we sample the tick count
            ThreadPriority prevPriority = Thread.CurrentThread.Priority;
            // Restored in the finally block below, so the priority change lasts only while the
            // offset and resolution are sampled.
            Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;

            try {
                // Compute the delta between the system time base and the high resolution time
                sm_iTickOffset = NowTicks - DateTime.Now.Ticks;

                // Find the resolution of the clock
                long iTick1 = 0, iTick2 = 0;
                // Starts at the largest value so the first positive difference always replaces it.
                sm_iResolution = long.MaxValue;
                // Ten back-to-back pairs: the smallest positive gap seen is taken as the step
                // size; pairs that read the same value are skipped.
                for (int i = 0; i < 10; i++) {
                    iTick1 = NowTicks;
                    iTick2 = NowTicks;
                    long iDiff = iTick2 - iTick1;
                    if (iDiff > 0 && iDiff < sm_iResolution) {
                        sm_iResolution = iDiff;
                    }
                }
                // No pair advanced, so no step was seen and no correction is applied in
                // GetTimeSpan.
                if (sm_iResolution == long.MaxValue) {
                    sm_iResolution = 0;
                }
            }
            finally {
                // Restore our thread priority
                Thread.CurrentThread.Priority = prevPriority;
            }
        }

        /// <summary>
        /// Converts a number of ticks to ms.
        /// </summary>
        /// <param name="ticks">
        /// A <see cref="long"/> number of <see cref="DateTime.Ticks">ticks</see> to convert.
        /// </param>
        /// <returns>
        /// A <see cref="float"/> number of ms equivalent to <paramref name="ticks"/> ticks.
        /// </returns>
        public static float TicksToMilliseconds(long ticks) {
            // DateTime ticks are 100 ns, so 10,000 ticks make 1 ms; for example 25,000 ticks give
            // 2.5 ms.
            return ticks / (float)TimeSpan.TicksPerMillisecond;
        }

        /// <summary>
        /// Gets the time elapsed between two time values.
        /// </summary>
        /// <param name="startTicks">
        /// A <see cref="long"/> <see cref="DateTime.Ticks">number of ticks</see> representing the
        /// start of the interval.
        /// </param>
        /// <param name="stopTicks">
        /// A <see cref="long"/> <see cref="DateTime.Ticks">number of ticks</see> representing the
        /// end of the interval.
        /// </param>
        public static TimeSpan GetTimeSpan(long startTicks, long stopTicks) {
            // Both values must be in the same time base, either DateTime ticks or ticks from
            // NowTicks.
            long iDelta = stopTicks - startTicks;
            // Take away a resolution, so we're not too quick
            iDelta -= sm_iResolution;
            // Make sure it's not negative (clocks can turn around) 
            iDelta = Math.Max(0, iDelta);
            // Convert to a time span
            return new TimeSpan(iDelta);
        }

        /// <summary>
        /// Gets the time elapsed between two time values.
        /// </summary>
        /// <param name="startTime">
        /// A <see cref="DateTime"/> representing the start of the interval.
        /// </param>
        /// <param name="stopTime">
        /// A <see cref="DateTime"/> representing the end of the interval.
        /// </param>
        public static TimeSpan GetTimeSpan(DateTime startTime, DateTime stopTime) {
            // Only the Ticks are used, so the Kind of either DateTime plays no part.
            return GetTimeSpan(startTime.Ticks, stopTime.Ticks);
        }
    }
}
