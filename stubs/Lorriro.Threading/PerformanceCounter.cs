// Stand-in for the outside library Lorriro.Threading, which no registry serves: only the members
// that SymeLio calls, two millisecond clocks kept per thread.
using System;
using System.Diagnostics;

namespace Lorriro.Threading
{
    public static class PerformanceCounter
    {
        [ThreadStatic]
        private static long _start;
        [ThreadStatic]
        private static long _start1;

        public static void Set()
        {
            _start = Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// Whole milliseconds since this thread's last Set.
        /// </summary>
        public static int Get()
        {
            return ElapsedMilliseconds(_start);
        }

        public static void Set1()
        {
            _start1 = Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// Whole milliseconds since this thread's last Set1.
        /// </summary>
        public static int Get1()
        {
            return ElapsedMilliseconds(_start1);
        }

        private static int ElapsedMilliseconds(long start)
        {
            return (int)((Stopwatch.GetTimestamp() - start) * 1000 / Stopwatch.Frequency);
        }
    }
}
