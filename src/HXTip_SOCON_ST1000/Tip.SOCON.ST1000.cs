/*
 * Drives SOCON tips through soconDevice, returning -1 at once from each public operation when
 * _connected is false. Device calls return text that is concatenated: an empty or null total means
 * success, while any text means failure and is logged through WelbezoLog_WriteInfo. GetPosition
 * reads the liquid position under _locker and refreshes the tip's TipState, and the detection and
 * stop methods call it around motion. A background thread started by StartCheckAxisStatus closes
 * the connection during an emergency stop of type 1, reconnects when disconnected, and checks the
 * network every 10 seconds.
 */
using DriverLibrary;
using DriverManager.HXTip_SOCON_ST1000.Model;
using WelbezoLogger;
using Newtonsoft.Json;
using SOCON.API;
using SOCON.API.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Utility;

namespace DriverManager.HXTip_SOCON_ST1000
{
    public partial class SOCONTips : TipsBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        static SOCONTips()
        {
            // The config path is resolved once, from the program run directory, before any member
            // of the class is used.
            tipFile = Path.Combine(MyFile.GetProgramRunPath(), "SOCONTip_ConfigInfo.json");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int SetTipParam(HXTip hXTip)
        {
            if (!_connected)
                return -1;
            // The result starts empty, so a null from the null-conditional calls (no device) adds
            // nothing and the call counts as success.
            string result = "";
            result += soconDevice?.SetTipParam(hXTip.TipId, (DeviceModel.GetNameByID(hXTip.TipId)).ToString());
            result += soconDevice?.SetUeVolume(hXTip.TipId, hXTip.UeVolume);
            int rt = -1;
            WelbezoLog_WriteInfo("VelroTec ?", result);
            if (string.IsNullOrEmpty(result))
                return 0;
            return rt;
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int SOPALiqDet(out AlarmCodeType alarmCode, HXTip hXTip, int delaytimeAfterMove = 200, int coefficient = 10, bool isExistLiquidInTip = false, Func<object> func = null)
        {
            alarmCode = AlarmCodeType.Normal;
            if (!_connected)
                return -1;
            if (hXTip.LiqDetEnable == false)
                return -1;

            // The refresh here makes VolumePos the pre-detection position that is saved in pos.
            if (GetPosition(hXTip) != 0)
                return -1;
            float pos = hXTip.TipState.VolumePos;
            string result = soconDevice?.SOPALiqDet(hXTip.TipId, hXTip.LiqDecSens, hXTip.LiqDetSpeed, hXTip.LiqDecType, false, false, 0, 0);
            // Any text from the wait, limited to 10000, is appended to the failure text before the
            // callback runs.
            result = result + soconDevice?.WaitActionDone(hXTip.TipId, 10000);

            // The optional callback runs after the move, and any exception it throws is swallowed
            // so it cannot change the result.
            if (func != null)
            {
                try
                {
                    func();
                }
                catch
                {
                }
            }
            WelbezoLog_WriteInfo("VelroTec ?", result);
            if (GetPosition(hXTip) != 0)
                result = result + "位移时出现异常";
            // Dispenses the volume change caused by detection: a pos of 20 and a refreshed
            // VolumePos of 25 dispense 5, but a reading of 20.5 leaves VolumePos at 20 and
            // dispenses 0.
            if (Dispense(out alarmCode, hXTip, hXTip.TipState.VolumePos - pos, 0) != 0)
                result = result + "位移时出现异常 Dispense";
            if (!string.IsNullOrEmpty(result))
                return -1;
            return 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int SOPALiqDet(out AlarmCodeType[] alarmCode, List<HXTip> hXTips, int delaytimeAfterMove = 200, int coefficient = 10, bool isExistLiquidInTip = false, List<Func<object>> funcs = null)
        {
            // The out array gets one slot per tip before the connection check, so it is set even
            // on the early -1 return.
            alarmCode = hXTips == null ? new AlarmCodeType[0] : new AlarmCodeType[hXTips.Count];
            if (!_connected)
                return -1;
            float[] poses = new float[hXTips.Count];
            StringBuilder stringBuilder = new StringBuilder();
            {
                HXTip hXTip;
                // In this first pass, any tip with detection disabled or a failed position read
                // aborts the batch before any tip moves, and each starting VolumePos is saved by
                // index.
                for (int i = 0; i < hXTips.Count; i++)
                {
                    hXTip = hXTips[i];
                    if (hXTip.LiqDetEnable == false)
                        return -1;
                    if (GetPosition(hXTip) != 0)
                        return -1;
                    poses[i] = hXTip.TipState.VolumePos;
                }
                {
                    // Detection is started on each tip in list order without waiting, so the tips
                    // move together.
                    for (int i = 0; i < hXTips.Count; i++)
                    {
                        hXTip = hXTips[i];
                        stringBuilder.Append(soconDevice?.SOPALiqDet(hXTip.TipId, hXTip.LiqDecSens, hXTip.LiqDetSpeed, hXTip.LiqDecType, false, false, 0, 0));
                    }
                }
                // One parallel worker per tip runs the callback at the same index in funcs, so
                // funcs, when given, needs an entry for each tip; it then refreshes the position
                // and polls every 1 ms until GetState stops reporting Busy, and ForEach returns
                // only once all tips are idle.
                Parallel.ForEach(hXTips, (tip, loopState, index) =>
                {
                    if (funcs != null)
                    {
                        if (funcs[(int)index] != null)
                        {
                            try
                            {
                                funcs[(int)index]();
                            }
                            catch
                            {
                            }
                        }
                    }
                    if (GetPosition(tip) != 0)
                        stringBuilder.Append("位移时出现异常");
                    while (GetState(tip).Code == StateEnum.Busy)
                    {
                        Thread.Sleep(1);
                    }
                });
            }

            // After all motion, each tip is read again and the volume change since the first pass
            // is dispensed, filling alarmCode[i].
            for (int i = 0; i < hXTips.Count; i++)
            {
                HXTip hXTip = hXTips[i];

                if (GetPosition(hXTip) != 0)
                    stringBuilder.Append("位移时出现异常");

                if (Dispense(out alarmCode[i], hXTip, hXTip.TipState.VolumePos - poses[i]) != 0)
                    stringBuilder.Append("位移时出现异常 Dispense");
            }
            WelbezoLog_WriteInfo("VelroTec ?", stringBuilder.ToString());


            if (!string.IsNullOrEmpty(stringBuilder.ToString()))
                return -1;
            return 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int GetLiquidPos(HXTip hXTip, out float value)
        {
            int rt = -1;
            float valueff;
            value = 0f;
            if (!_connected)
                return rt;

            if (soconDevice != null)
            {
                valueff = soconDevice.GetLiquidPos(hXTip.TipId);
                // The raw reading is scaled by a fixed factor, so a raw 1000 gives about 4.909.
                value = valueff * 0.0049087466f;
            }
            // The method returns 0 whenever connected, even with no device, in which case value
            // stays 0.
            rt = 0;

            return rt;
        }



        [MethodImpl(MethodImplOptions.NoInlining)]
        void WelbezoLog_WriteInfo(string v1, string v2)
        {
            // Empty or null text is not logged, so successful calls leave no log line.
            if (!string.IsNullOrEmpty(v2))
                WelbezoLog.WriteInfo("VelroTec 雷达液面传感器检测执行结果：" + v1 + " " + v2);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int Stop(HXTip hXTip)
        {
            string result = "";
            int rt = -1;
            if (_connected == false)
                return rt;
            result += soconDevice?.Stop(hXTip.TipId);
            WelbezoLog_WriteInfo("VelroTec ?", result);
            // TipState is refreshed after stopping, and the return value of the refresh is
            // ignored.
            GetPosition(hXTip);
            if (string.IsNullOrEmpty(result))
                return 0;
            return rt;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int Stop(List<HXTip> hXTips)
        {
            if (!_connected)
                return -1;
            StringBuilder result = new StringBuilder();
            {
                HXTip hXTip;
                for (int i = 0; i < hXTips.Count; i++)
                {
                    hXTip = hXTips[i];
                    // Every tip in list order gets a stop command and a refresh, even if earlier
                    // tips returned text.
                    result.Append(soconDevice?.Stop(hXTip.TipId));
                    GetPosition(hXTip);
                }
            }
            WelbezoLog_WriteInfo("VelroTec ?", result.ToString());
            if (string.IsNullOrEmpty(result.ToString()))
                return 0;
            // Failure here returns 1, not -1.
            return 1;
        }


        /// <summary>
        /// 获取吸头位置信息同时刷新吸头相关信息
        /// </summary>
        /// <param name="hXTip"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetPosition(HXTip hXTip)
        {
            // _locker serialises position reads, so the parallel workers in batch detection
            // refresh one tip at a time.
            lock (_locker)
            {
                if (!_connected)
                    return -1;
                try
                {
                    float value = 0f;
                    GetLiquidPos(hXTip, out value);
                    hXTip.TipState.CurrentPos = value;
                    // CurrentPos always takes the reading, but VolumePos follows it only on a
                    // change of more than 1: from 10, a reading of 10.8 leaves it at 10, while
                    // 11.5 replaces it.
                    bool flag = Math.Abs(value - hXTip.TipState.VolumePos) > 1f;
                    if (flag)
                        hXTip.TipState.VolumePos = value;
                    hXTip.TipState.PositionRefreshed = true;
                    hXTip.TipState.RefreshTime = DateTime.Now;
                    return 0;
                }
                catch (Exception)
                {
                    // An exception anywhere in the refresh returns -1.
                    return -1;
                }
            }
        }

        /// <summary>
        /// 启动状态监控
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartCheckAxisStatus()
        {
            // comLock and isCheckRunning keep repeated calls from starting a second monitoring
            // thread.
            lock (comLock)
            {
                if (!isCheckRunning)
                {
                    isCheckRunning = true;
                    checkThread = new Thread(TipsStatuCheck);
                    checkThread.IsBackground = true;
                    checkThread.Start();
                }
            }
        }

        /// <summary>
        /// 关闭状态监控
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StopCheckTipStatus()
        {
            int waitCount = 0;
            // Clearing the flag ends the loop after its current pass, which may still be in its
            // one-second sleep.
            isCheckRunning = false;
            if (checkThread == null)
                return;
            // Polls every 100 ms, and after more than ten polls calls Abort on each further poll
            // until the thread ends.
            while (checkThread.IsAlive)
            {
                Thread.Sleep(100);
                waitCount++;
                if (waitCount > 10)
                    checkThread.Abort();
            }
        }

        /// <summary>
        /// 吸头状态监控线程
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TipsStatuCheck()
        {
            while (isCheckRunning)
            {
                try
                {
                    // During an emergency stop of type 1, an open connection is closed, and both
                    // reconnection and the network check are skipped.
                    if (DeviceBase.IsEMGStop && DeviceBase.EMGStopType == 1)
                    {
                        if (_connected)
                            Close();
                    }
                    else
                    {
                        // A lost connection, including one cleared by the network check below, is
                        // rebuilt on the next pass by Close, Open and InitTips, in that order.
                        if (!_connected)
                        {
                            Close();
                            Open();
                            InitTips();
                        }
                        // The reachability check runs at most once every 10 seconds, and only when
                        // comPort is 1.
                        if (!jAlq5jk6h2.IsRunning || jAlq5jk6h2.Elapsed > TimeSpan.FromSeconds(10d))
                        {
                            jAlq5jk6h2.Restart();
                            if (_connected && comPort == 1)
                            {
                                int internetStatus = 0;
                                int reserved = 0;
                                // Both the system connection state and the check on IP must
                                // succeed; otherwise _connected is cleared and driver calls return
                                // -1 until the reconnect.
                                bool isOnline = DriverManager.VelroTec.NativeMethods.InternetGetConnectedState(out internetStatus, reserved)
                                    && DriverManager.VelroTec.NativeMethods.CheckNetStatus(IP);
                                if (!isOnline)
                                    _connected = false;
                            }
                        }
                    }
                    Thread.Sleep(1000);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
