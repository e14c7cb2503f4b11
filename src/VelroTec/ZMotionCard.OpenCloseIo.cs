/*
 * Manages the connection and digital I/O of an Ethernet motion card through the zmcaux library
 * handle g_handle. Open checks network reachability, then opens the handle under syncLock,
 * initialises the axes and marks the card connected. Close stops all motion, disables servos on
 * most axes, closes the handle and resets it to zero. Every I/O and user-variable method returns
 * -1 while the handle is zero and otherwise passes on the library's result code. The read methods
 * copy values into the matching DI or DO entry only when that code is zero.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DriverLibrary;

namespace DriverManager.VelroTec
{
    public partial class ZMotionCard : CardBase
    {
        public nint Handle => g_handle;

        /// <summary>
        /// Only checks that IP is set and never contacts the card; an empty or null IP gives -1.
        /// </summary>
        public override int Initial()
        {
            int result;
            if (string.IsNullOrEmpty(IP))
            {
                result = -1;
            }
            else
            {
                result = 0;
            }
            return result;
        }

        public override int Open()
        {
            lock (syncLock)
            {
                // Stays -1 when no handle is obtained; on success it becomes IniAxis's return
                // code.
                int result = -1;
                int flags = 0;
                if (!NativeMethods.InternetGetConnectedState(out flags, 0))
                {
                    return -1;
                }
                if (!NativeMethods.CheckNetStatus(IP))
                {
                    return -1;
                }
                // Success is judged by the handle coming back nonzero, not by this call's return
                // value.
                cszmcaux.zmcaux.ZAux_OpenEth(IP, out g_handle);
                if (g_handle != IntPtr.Zero)
                {
                    LogHelper.Info(LocalizationHelper.GetChineseItem(14972) + IP);
                    result = IniAxis();
                    // The card is marked connected as soon as the handle opens, even if IniAxis
                    // returned a nonzero code.
                    IsConnected = true;
                }
                else
                {
                    LogHelper.Error(LocalizationHelper.GetChineseItem(15038) + IP);
                }
                return result;
            }
        }

        public override int Close()
        {
            if (g_handle == IntPtr.Zero)
            {
                return -1;
            }
            // Return codes of every step are summed, so the total is zero when each step returned
            // zero.
            int result = 0;
            int[] axisStates = new int[AxesCount];
            for (int i = 0; i < AxesCount; i++)
            {
                axisStates[i] = base.AxisCollect[i].State;
            }
            result += StopMoveAll(2);
            for (int i = 0; i < AxesCount; i++)
            {
                HXAxis hXAxis = base.AxisCollect[i];
                // An axis stays enabled only when platform matches one of two localized names and
                // its AxisType text matches a third; all other axes are switched off through
                // ServoOperation.
                bool keepEnabled = (platform == LocalizationHelper.GetChineseItem(15068) || platform == LocalizationHelper.GetChineseItem(15084))
                    && hXAxis.AxisType.ToString() == LocalizationHelper.GetChineseItem(15106);
                if (!keepEnabled)
                {
                    result += ServoOperation(hXAxis, false);
                }
            }
            result += cszmcaux.zmcaux.ZAux_Close(g_handle);
            if (workerThread != null)
            {
                workerThread.Abort();
            }
            // With the handle zeroed, every other method returns -1, and a second Close returns -1
            // at once.
            g_handle = IntPtr.Zero;
            IsConnected = false;
            LogHelper.Info(LocalizationHelper.GetChineseItem(15130) + IP);
            return result;
        }

        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // Close runs whatever the disposing flag, and the disposed flag keeps it from
                // running twice.
                Close();
                disposed = true;
            }
        }

        public override int ReadDI(int cardId, float signalInex)
        {
            if (g_handle == IntPtr.Zero)
            {
                return -1;
            }
            uint state = 0u;
            int result = cszmcaux.zmcaux.ZAux_Direct_GetIn(g_handle, (int)signalInex, ref state);
            if (result == 0)
            {
                // A DI whose SignalIndex equals the requested index must exist in DIsCollect,
                // since Find returns null when none matches.
                HXDI hXDI = base.DIsCollect.ToList().Find(p => p.SignalIndex == signalInex);
                // Any state other than 1 is stored as false.
                hXDI.Value = state == 1;
            }
            return result;
        }

        public override int ReadDIMulti(int cardId, float signalStartIndex, float signalEndIndex)
        {
            if (g_handle == IntPtr.Zero)
            {
                return -1;
            }
            // Both ends are inclusive: start 0 and end 39 give 40 inputs, so the buffer below
            // holds (39 / 32) + 1 = 2 ints.
            int count = (int)(signalEndIndex - signalStartIndex + 1f);
            // GetInMulti packs 32 inputs per element, so the buffer holds ceil(count / 32) ints.
            int[] states = new int[(count - 1) / 32 + 1];
            int result = cszmcaux.zmcaux.ZAux_Direct_GetInMulti(g_handle, (int)signalStartIndex, (int)signalEndIndex, states);
            if (result != 0)
            {
                return result;
            }
            // BitArray unpacks the ints least significant bit first, giving bit i for input start + i.
            BitArray bitArray = new BitArray(states);
            for (int i = 0; i < count; i++)
            {
                // Input start + i is matched against each DI's float SignalIndex, so a DI must
                // exist for every index in the range.
                HXDI hXDI = base.DIsCollect.ToList().Find(p => p.SignalIndex == signalStartIndex + i);
                hXDI.Value = bitArray[i];
            }
            return result;
        }

        public override int ReadDO(int cardId, float signalInex)
        {
            if (g_handle == IntPtr.Zero)
            {
                return -1;
            }
            uint state = 0u;
            int result = cszmcaux.zmcaux.ZAux_Direct_GetOp(g_handle, (int)signalInex, ref state);
            if (result == 0)
            {
                HXDO hXDO = base.DOsCollect.ToList().Find(p => p.SignalIndex == signalInex);
                hXDO.Value = state == 1;
            }
            return result;
        }

        public override int WriteDO(int cardId, float signalInex, bool signal, int delayTime = 0, int delayTimeAfter = 0)
        {
            if (g_handle == IntPtr.Zero)
            {
                return -1;
            }
            // The pause before the write always runs, but the pause after it runs only when the
            // write returned zero.
            if (delayTime > 0)
            {
                Thread.Sleep(delayTime);
            }
            int result = cszmcaux.zmcaux.ZAux_Direct_SetOp(g_handle, (int)signalInex, signal ? 1u : 0u);
            if (result == 0 && delayTimeAfter > 0)
            {
                Thread.Sleep(delayTimeAfter);
            }
            return result;
        }

        public override int DOInvert(int cardId, float signalInex)
        {
            if (g_handle == IntPtr.Zero)
            {
                return -1;
            }
            uint value = 0u;
            // A failed read is returned as it is, and the output is left unchanged.
            int result = cszmcaux.zmcaux.ZAux_Direct_GetOp(g_handle, (int)signalInex, ref value);
            if (result != 0)
            {
                return result;
            }
            // Any nonzero value counts as on and becomes 0, and 0 becomes 1.
            value = (value == 0u) ? 1u : 0u;
            result = cszmcaux.zmcaux.ZAux_Direct_SetOp(g_handle, (int)signalInex, value);
            return result;
        }

        public override int ReadUserVar(int cardId, string varname, out float value)
        {
            // Set first so the out value is 0 even when the method returns early with -1.
            value = 0f;
            if (g_handle == IntPtr.Zero)
            {
                return -1;
            }
            int result = cszmcaux.zmcaux.ZAux_Direct_GetUserVar(g_handle, varname, ref value);
            return result;
        }

        public override int WriteUserVar(int cardId, string varname, float value)
        {
            if (g_handle == IntPtr.Zero)
            {
                return -1;
            }
            int result = cszmcaux.zmcaux.ZAux_Direct_SetUserVar(g_handle, varname, value);
            return result;
        }
    }
}
