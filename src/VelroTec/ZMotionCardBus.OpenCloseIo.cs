/*
 * Manages an Ethernet connection to a motion controller through the zmcaux native calls, and reads
 * and writes its digital I/O and user variables. g_handle is the shared state: IntPtr.Zero means
 * not connected, and each I/O method then returns -1 without calling the controller. Open sets the
 * handle and initialises axes only if a test input read succeeds. Close stops all motion, switches
 * servos off, closes the handle and waits for the heartbeat thread. Successful reads are copied
 * into the matching DI or DO entries.
 */
using cszmcaux;
using DriverLibrary;
using System;
using System.Collections;
using System.Linq;
using System.Threading;

namespace DriverManager.VelroTec
{
    public partial class ZMotionCardBus : CardBase
    {
        /// <summary>
        /// The native handle, or IntPtr.Zero while the card is not open.
        /// </summary>
        public IntPtr Handle => g_handle;

        /// <summary>
        /// Only checks that IP is reachable, returning -1 if not and 0 if so; it does not open the
        /// card.
        /// </summary>
        public override int Initial()
        {
            int result;
            if (!NativeMethods.CheckNetStatus(IP))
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
            int connectFlag = -1;
            // The checks, the open and the status read run under rwlockCmd, so other holders of
            // that lock cannot act in between.
            lock (rwlockCmd)
            {
                int flags = 0;
                // Each early return gives -1, which is also the result when the native open yields
                // no handle.
                if (!NativeMethods.InternetGetConnectedState(out flags, 0))
                {
                    return -1;
                }
                if (!NativeMethods.CheckNetStatus(IP))
                {
                    return -1;
                }
                zmcaux.ZAux_OpenEth(IP, out g_handle);
                if (g_handle != IntPtr.Zero)
                {
                    LogHelper.Info(string.Format("Card {0} opened", IP));
                    // A return code of 0 from a test read means the controller answers; IniAxis's
                    // result then becomes Open's return value.
                    if (GetCardStatus() == 0f)
                    {
                        connectFlag = IniAxis();
                        IsConnected = true; // 更新状态
                    }
                    else
                    {
                        // A handle that opened but failed the read is closed and zeroed, so the
                        // I/O methods treat the card as disconnected.
                        zmcaux.ZAux_Close(g_handle);
                        g_handle = IntPtr.Zero; // 置空无效句柄
                        IsConnected = false; // 更新状态
                        LogHelper.Info(string.Format("Card {0} state check failed, connection closed", IP));
                    }
                }
                else
                {
                    LogHelper.Error(string.Format("Card {0} open failed", IP));
                }
            }

            return connectFlag;
        }

        public override int Close()
        {
            // Does nothing and returns -1 if the card is not open.
            bool isDisconnected = g_handle == IntPtr.Zero;
            if (isDisconnected)
            {
                return -1;
            }
            // Adds up the return codes of every step, so the result is 0 when each step returns 0.
            int result = 0;
            result += StopMoveAll(2);
            for (int index = 0; index < AxesCount; index++)
            {
                HXAxis axis = base.AxisCollect[index];
                // With library version ModelA or ModelB, an axis named VirtualAxis gets no
                // servo-off call.
                if ((_libraryVersion == "ModelA" || _libraryVersion == "ModelB") && axis.Name == "VirtualAxis")
                {
                    continue;
                }
                result += ServoOperation(axis, false);
            }
            result += zmcaux.ZAux_Close(g_handle);
            // Join blocks Close until the heartbeat thread has ended, and only then is the handle
            // cleared.
            if (trdHeartbeat != null)
            {
                trdHeartbeat.Join();
            }
            g_handle = IntPtr.Zero;
            IsConnected = false; // 更新状态
            LogHelper.Info(string.Format("Card {0} closed", IP));
            return result;
        }

        /// <summary>
        /// 0 when the controller answers a read.
        /// </summary>
        private float GetCardStatus()
        {
            uint value = 0;
            return zmcaux.ZAux_Direct_GetIn(g_handle, 0, ref value);
        }

        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag makes Close run on the first Dispose only.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                Close();
                disposed = true;
            }
        }

        /// <summary>
        /// Returns the native code. The DI entry whose SignalIndex exactly equals signalInex is
        /// updated only on success, with a state of 1 read as true.
        /// </summary>
        public override int ReadDI(int cardId, float signalInex)
        {
            bool isDisconnected = g_handle == IntPtr.Zero;
            if (isDisconnected)
            {
                return -1;
            }
            uint pState = 0u;
            int ret = zmcaux.ZAux_Direct_GetIn(g_handle, (int)signalInex, ref pState);
            if (ret == 0)
            {
                HXDI di = base.DIsCollect.ToList().Find((HXDI p) => p.SignalIndex == signalInex);
                if (di != null)
                {
                    di.Value = (pState == 1u);
                }
            }
            return ret;
        }

        public override int ReadDIMulti(int cardId, float signalStartIndex, float signalEndIndex)
        {
            bool isDisconnected = g_handle == IntPtr.Zero;
            if (isDisconnected)
            {
                return -1;
            }
            // The range is inclusive: start 0 and end 15 give count 16.
            int count = (int)(signalEndIndex - signalStartIndex + 1f);
            // One int per 32 channels, rounded up: 33 channels (count 33) gives (32)/32+1 = 2 ints,
            // so the native call has room for every bit.
            int[] pState = new int[(count - 1) / 32 + 1];
            int res = zmcaux.ZAux_Direct_GetInMulti(g_handle, (int)signalStartIndex, (int)signalEndIndex, pState);
            if (res == 0)
            {
                // BitArray takes bits from the lowest bit of pState[0] upward, so bit i is channel
                // signalStartIndex + i; 32 and above come from pState[1].
                BitArray bits = new BitArray(pState);
                for (int count_offset = 0; count_offset < count; count_offset++)
                {
                    HXDI di = base.DIsCollect.ToList().FirstOrDefault((HXDI p) => p.SignalIndex == signalStartIndex + count_offset);
                    if (di != null)
                    {
                        di.Value = bits[count_offset];
                    }
                }
            }
            return res;
        }

        public override int ReadDO(int cardId, float signalInex)
        {
            bool isDisconnected = g_handle == IntPtr.Zero;
            if (isDisconnected)
            {
                return -1;
            }
            uint pState = 0u;
            int ret = zmcaux.ZAux_Direct_GetOp(g_handle, (int)signalInex, ref pState);
            if (ret == 0)
            {
                HXDO dout = base.DOsCollect.ToList().Find((HXDO p) => p.SignalIndex == signalInex);
                if (dout != null)
                {
                    dout.Value = (pState == 1u);
                }
            }
            return ret;
        }

        /// <summary>
        /// delayTime sleeps before the write. delayTimeAfter sleeps only after a successful write.
        /// Both block the calling thread.
        /// </summary>
        public override int WriteDO(int cardId, float signalInex, bool signal, int delayTime = 0, int delayTimeAfter = 0)
        {
            bool isDisconnected = g_handle == IntPtr.Zero;
            if (isDisconnected)
            {
                return -1;
            }
            if (delayTime > 0)
            {
                Thread.Sleep(delayTime);
            }
            int ret = zmcaux.ZAux_Direct_SetOp(g_handle, (int)signalInex, signal ? 1u : 0u);
            if (ret == 0 && delayTimeAfter > 0)
            {
                Thread.Sleep(delayTimeAfter);
            }
            return ret;
        }

        public override int DOInvert(int cardId, float signalInex)
        {
            bool isDisconnected = g_handle == IntPtr.Zero;
            if (isDisconnected)
            {
                return -1;
            }
            uint pState = 0u;
            // A failed read is returned as it is, and the output is left unchanged.
            int readResult = zmcaux.ZAux_Direct_GetOp(g_handle, (int)signalInex, ref pState);
            if (readResult != 0)
            {
                return readResult;
            }
            // A state of 0 becomes 1, and any other state becomes 0.
            int req = pState == 0u ? 1 : 0;
            int connectFlag = zmcaux.ZAux_Direct_SetOp(g_handle, (int)signalInex, (uint)req);
            return connectFlag;
        }

        public override int ReadUserVar(int cardId, string varname, out float value)
        {
            // value is set before the handle check, so it is 0 when the card is not open.
            value = 0f;
            bool isDisconnected = g_handle == IntPtr.Zero;
            if (isDisconnected)
            {
                return -1;
            }
            int ret = zmcaux.ZAux_Direct_GetUserVar(g_handle, varname, ref value);
            return ret;
        }
    }
}
