using System;
using System.Diagnostics;
using System.Threading;

namespace DriverManager.Tests
{
    /// <summary>
    /// The tests' bounded wait.
    /// </summary>
    internal static class Poll
    {
        /// <summary>
        /// Whether condition holds within ms milliseconds (asked every 20 ms).
        /// </summary>
        internal static bool Until(Func<bool> condition, int ms = 5000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < ms)
                Thread.Sleep(20);
            return condition();
        }
    }
}
