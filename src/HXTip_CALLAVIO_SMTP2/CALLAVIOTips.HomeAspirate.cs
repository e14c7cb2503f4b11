/*
 * Homes tips and aspirates volumes through a command/reply link, and sends a stop command. Each
 * motion sends an address-prefixed command through ACTIONResult, then polls the refreshed status
 * word until bit 5 marks completion. The low five bits of that status are then decoded into an
 * alarm code. On success the theoretical volume is updated; on failure the position is re-read.
 * SendStopCmd and TerminateWaitingFeedback share the receive buffers, receiveEvent and abortEvent.
 */
using DriverLibrary;
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace DriverManager.HXTip_CALLAVIO_SMTP2
{
    public partial class CALLAVIOTips : TipsBase
    {
        #region 实现统一接口

        /// <summary>
        /// Returns replyOk from the reply to the three-byte stop command, or false on a pending
        /// abort, an unopenable link, a failed send or a replyTimeout with no reply; sendLock
        /// allows one exchange at a time.
        /// </summary>
        private bool SendStopCmd()
        {
            lock (sendLock)
            {
                if (abortEvent.WaitOne(1)) return false;
                if (!_connected)
                {
                    Open();
                }
                if (!_connected)
                {
                    LogHelper.Info(DeviceName + "connection failed");
                    return false;
                }
                // Late bytes from an earlier exchange may still arrive during this pause; they are
                // dropped below.
                Thread.Sleep(100);
                // Clearing the buffers and resetting receiveEvent before sending keeps a stale
                // frame or signal from passing as this command's reply.
                lock (receiveLock)
                {
                    frameBuffer = new byte[] { };
                    receiveBuffer = new byte[] { };
                }
                receiveEvent.Reset();
                //发送
                byte[] bytes = new byte[] { 0x2F, 0x54, 0x0D };

                if (tcpClient.Send(bytes))
                {
                    sentCommandByte = bytes[1];
                    LogHelper.Info(DeviceName + " 发送：" + ToHexString(bytes));
                    // After TerminateWaitingFeedback signals this event replyOk is false, so an
                    // abort reads as a failed reply.
                    if (receiveEvent.WaitOne(replyTimeout))
                    {
                        sentCommandByte = 0;
                        receiveEvent.Reset();
                        LogHelper.Info(DeviceName + " 返回：" + (replyOk ? "TRUE" : "FALSE"));
                        return replyOk;
                    }
                    else
                    {
                        LogHelper.Info(DeviceName + "timeout");
                        return false;
                    }
                }
                else
                {
                    LogHelper.Info(DeviceName + "err send");
                    return false;
                }
            }
        }

        /// <summary>
        /// 终止之前尚未完成的吸枪操作
        /// </summary>
        public void TerminateWaitingFeedback()
        {
            // While abortEvent is set, SendStopCmd's 1 ms check makes it return false without
            // sending.
            abortEvent.Set();
            lock (receiveLock)
            {
                receiveBuffer = new byte[] { };
                frameBuffer = new byte[] { };
            }
            replyOk = false; //清除并且终止指令执行
            replyText = string.Empty;
            tipStateWatch.Stop();
            // replyOk is already false, so each of these six signals, 10 ms apart, releases a
            // waiting thread into a failed result.
            for (int i = 0; i < 6; i++)
            {
                receiveEvent.Set();
                Thread.Sleep(10);
            }
            abortEvent.Reset();
            // Logs the same three bytes SendStopCmd sends.
            LogHelper.Info(DeviceName + Encoding.ASCII.GetString(new byte[] { 47, 84, 13 }));
        }
        #endregion

        // 全部可用的探测点
        private bool TryGetAllXs(List<HXTip> axisIndexes, out int minX, out int maxX)
        {
            // True only when TipIds form an unbroken run; ids 1, 2, 4 span 1..4, 3 is missing, so
            // false. An empty list makes Min throw.
            minX = axisIndexes.Min(_ => _.TipId);
            maxX = axisIndexes.Max(_ => _.TipId);
            return Enumerable.Range(minX, maxX - minX + 1).ToList().TrueForAll(x => axisIndexes.Exists(_ => _.TipId == x));
        }

        #region 官方版

        /// <summary>
        /// The mixing tip uses the MIX_TIP axis, any other tip ASP_TIP; First throws if AxisCollect
        /// lacks it.
        /// </summary>
        private HXAxis TypeAxis(HXTip hXTip)
        {
            return AxisCollect.First(_ => _ == (hXTip == HXTip.MIX_TIP ? HXAxis.MIX_TIP : HXAxis.ASP_TIP));
        }

        /// <summary>
        /// GlobalSpeed and coefficient act as percentages: GlobalSpeed 50, Speed 200, coefficient
        /// 100 give 0.5 × 200 × 1 = 100.
        /// </summary>
        private float MoveSpeedToMsUs(HXAxis hXAxis, int coefficient = 100)
        {
            return GlobalSpeed * 0.01f * hXAxis.MotionParam.Speed * coefficient * 0.01f;
        }

        public override int Home(HXTip hXTip)
        {
            // A disabled tip counts as homed without sending; otherwise the command is the address
            // alone, retried once on failure.
            bool result = !HasTip(hXTip) || ACTIONResult(string.Format("{0}", GetTipAddress(hXTip)));
            //失败时重发
            if (!result)
            {
                result = !HasTip(hXTip) || ACTIONResult(string.Format("{0}", GetTipAddress(hXTip)));
            }

            // Not reaching the done bit within 100 s returns -1 regardless of the send result.
            bool stepMotorState = CheckSendResult(hXTip, 100000);
            if (!stepMotorState) return -1;

            AlarmCodeType tipMotorErrCode;
            result &= ReceiveLiquidActionResult(hXTip, out tipMotorErrCode);
            if (result)
            {
                // A homed tip holds zero volume.
                SetTipVolumeSetting(hXTip, 0f);
            }
            else
            {
                GetTipPosition(hXTip);
            }
            return result ? 0 : -1;
        }

        /// <summary>
        /// Returns true once bit 5 (0x20) of the refreshed status is set, re-polling every 200 ms;
        /// the timeout is tested after each sleep, so 3000 ms allows about 15 polls.
        /// </summary>
        private bool CheckSendResult(HXTip hXTip, int totTime = 3000)
        {
            GetTipState(hXTip);
            if ((GetTipStatus(hXTip) & (1 << 5)) > 0) return true;

            Stopwatch watch = Stopwatch.StartNew();
            //轮询直到状态位置位
            while ((GetTipStatus(hXTip) & (1 << 5)) == 0)
            {
                GetTipState(hXTip);
                Thread.Sleep(200);
                if (watch.Elapsed > TimeSpan.FromMilliseconds(totTime))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Zero in the low five bits means success with a default alarm code; status 0x30 leaves
        /// 16, UP_WRONG, and values besides 16 to 18 give OUT_LIMIT.
        /// </summary>
        private bool ReceiveLiquidActionResult(HXTip hXTip, out AlarmCodeType alarmCode)
        {
            bool reachState = true;
            alarmCode = default(AlarmCodeType);
            int res = GetTipStatus(hXTip) & 0x1F;
            if (res != 0)
            {
                reachState = false;
                switch (res)
                {
                    case 16:
                        alarmCode = AlarmCodeType.UP_WRONG;
                        break;
                    case 17:
                        alarmCode = AlarmCodeType.DO_WRONG;
                        break;
                    case 18:
                        alarmCode = AlarmCodeType.HOMEING;
                        break;
                    default:
                        alarmCode = AlarmCodeType.OUT_LIMIT;
                        break;
                }
            }
            return reachState;
        }

        public override int Aspirate(out AlarmCodeType alarmCode, HXTip hXTip, float volume, bool isAir = false, bool aspirateChk = false)
        {
            alarmCode = default(AlarmCodeType);

            var axis = TypeAxis(hXTip);
            // Steps are volume times PulseEquivalent, rounded: 10 × 2.34 = 23.4 gives 23.
            int step = (int)Math.Round(AxisUnitComputing(axis, volume));

            // The previous motion must report done within 3 s before a new command goes out.
            bool stepMotorState = CheckSendResult(hXTip, 3000);
            if (!stepMotorState) return -1;//等待移动完成

            bool f1 = true;
            // A disabled tip sends nothing yet is still polled and decoded; the command is the
            // address followed by the step count.
            if (HasTip(hXTip))
            {
                f1 = ACTIONResult(string.Format("{0}{1}", GetTipAddress(hXTip), step));
            }
            bool cmdCorrect2OrNot = f1;

            bool stateReachOk = CheckSendResult(hXTip, 100000);
            if (!stateReachOk) return -1;

            AlarmCodeType tipMotorErrCode;
            cmdCorrect2OrNot &= ReceiveLiquidActionResult(hXTip, out tipMotorErrCode);
            alarmCode = tipMotorErrCode;

            if (cmdCorrect2OrNot)
            {
                SetTipVolumeSetting(hXTip, GetTipVolumeSetting(hXTip) + volume);// 更新余量
            }
            else
            {
                GetTipPosition(hXTip);
            }

            return cmdCorrect2OrNot ? 0 : -1;
        }

        public override int Aspirate(out AlarmCodeType alarmCode, HXTip hXTip, float volume, bool isFollowup, float followupSpeed, float followupDistance, float sectionalArea, bool isAir = false, bool aspirateChk = false)
        {
            alarmCode = default(AlarmCodeType);

            bool follwOrNot = isFollowup;

            // A follow-up request sends nothing and returns -1.
            int backState = !follwOrNot ? Aspirate(out alarmCode, hXTip, volume, isAir, aspirateChk) : -1;
            return backState;
        }

        /// <summary>
        /// speed, accel and decel are not passed on.
        /// </summary>
        public override int Aspirate(out AlarmCodeType alarmCode, HXTip hXTip, float volume, float speed, float accel, float decel, bool isAir = false, bool aspirateChk = false)
        {
            return Aspirate(out alarmCode, hXTip, volume, isAir, aspirateChk);
        }

        private float AxisUnitComputing(HXAxis hXAxis, float ul)
        {
            return GetUmPerUl(hXAxis) * ul;
        }

        private float GetUmPerUl(HXAxis hXAxis) => hXAxis.PulseEquivalent;

        private bool HasTip(HXTip hXTip) => hXTip.Enable;

        private int GetTipStatus(HXTip hXTip) => hXTip.TipState.MountState;

        private float GetTipVolumeSetting(HXTip hXTip) => hXTip.TipState.VolumePosTheoretical;

        private void SetTipVolumeSetting(HXTip hXTip, float volume) => hXTip.TipState.VolumePosTheoretical = volume;

        private string GetTipAddress(HXTip hXTip) => hXTip.Address;

        /// <summary>
        /// Inverse of AxisUnitComputing; a zero PulseEquivalent gives infinity or NaN.
        /// </summary>
        private float UmToUl(HXAxis hXAxis, float um)
        {
            return um / GetUmPerUl(hXAxis);
        }

        #endregion
    }
}
