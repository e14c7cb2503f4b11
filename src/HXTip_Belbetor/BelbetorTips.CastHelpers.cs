/*
 * Static helpers that take values typed as object, cast each to an axis, homing-parameter, thread,
 * device or stopwatch type, and read or set one member. Passing the wrong runtime type throws
 * InvalidCastException at the cast, and null throws NullReferenceException.
 */
using System;
using System.Threading;
using log4net;
using DriverLibrary;
using System.Diagnostics;
using System.Threading;

namespace DriverManager.HXTip_Belbetor
{
    public partial class BelbetorTips: TipsBase
    {
        internal static float GetAxisCurPos(object axis) => ((HXAxis)axis).CurPos;

        internal static float GetHomeVm(object homeParam) => ((HXAxis.HomeParams)homeParam).HomeVm;

        internal static void SetThreadIsBackground(object thread, bool isBackground) => ((Thread)thread).IsBackground = isBackground;

        internal static void StartThread(object thread) => ((Thread)thread).Start();

        internal static void AbortThread(object thread) => ((Thread)thread).Abort();

        internal static bool IsThreadAlive(object thread) => ((Thread)thread).IsAlive;

        internal static bool IsDeviceConnected(object device) => ((DeviceBase)device).Connected;

        /// <summary>
        /// Passes back the int from Initial unchanged.
        /// </summary>
        internal static int InitialDevice(object device) => ((DeviceBase)device).Initial();

        internal static bool IsStopwatchRunning(object stopwatch) => ((Stopwatch)stopwatch).IsRunning;

        internal static bool IsLonger(TimeSpan elapsed, TimeSpan limit)
        {
            // The comparison is strict: an elapsed time of 5 s against a 5 s limit returns false.
            return elapsed > limit;
        }
    }
}
