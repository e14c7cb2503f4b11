/*
 * Sends ASCII commands to a pipette controller over TCP and turns tip operations into those
 * commands. RawWrite wraps each command in a frame: two fixed header bytes, a two-byte length with
 * the high byte first, the ASCII text, and a two-byte CRC. It then waits up to m_nTimeOut for
 * CmdQueueResetEvent and reports IsGetData as the result. Calls are serialized on
 * CriticalSectionObj. TerminateWaitingFeedback can run alongside RawWrite to release a pending
 * wait. Home and Aspirate build a command per tip or tip group, send it, and update each tip's
 * theoretical volume position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using static DriverLibrary.HXAxis;
using static DriverLibrary.HXTip;
using DriverLibrary;

namespace DriverManager.HXTip_Belbetor
{
    public partial class BelbetorTips : TipsBase
    {
        private bool RawWrite(string cmd, out string error)
        {
            lock (CriticalSectionObj)
            {
                // The counter i numbers attempts, and checked arithmetic makes an overflow throw
                // instead of wrapping.
                for (int i = 0; ; i = checked(i + 1))
                {
                    error = string.Empty;
                    // Waits at most 1 ms, so a termination request from TerminateWaitingFeedback
                    // ends the loop before the next attempt.
                    if (EndEvent.WaitOne(1))
                    {
                        return false;
                    }
                    base._connected = (drvTcpHelper != null && drvTcpHelper.Connected);
                    if (!base._connected)
                    {
                        Open();
                    }
                    // The connection is checked again after Open; if it is still down, the call
                    // fails at once without retrying.
                    if (!base._connected)
                    {
                        LogHelper.Info(ToString() + "连接PIPET失败");
                        return false;
                    }
                    lock (DrvCommunObj)
                    {
                        // The receive buffers are replaced under DrvCommunObj, the same lock
                        // TerminateWaitingFeedback uses when clearing them.
                        _frameBytes = new byte[0];
                        _receiveBytes = new byte[0];
                    }
                    // The event is reset before sending, so a signal left over from an earlier
                    // exchange cannot end this wait early.
                    CmdQueueResetEvent.Reset();
                    Thread.Sleep(m_nDelay);
                    // For a 5-character command the frame is 11 bytes: header at 0–1, length 0x00
                    // 0x05 at 2–3, text at 4–8, and a CRC over bytes 0–8 at 9–10.
                    byte[] frame = new byte[checked(cmd.Length + 6)];
                    frame[0] = 170;
                    frame[1] = 81;
                    byte[] lengthBytes = BitConverter.GetBytes((ushort)cmd.Length);
                    // BitConverter gives the host byte order; on a little-endian host, reversing
                    // puts the high byte first.
                    Array.Reverse(lengthBytes);
                    Buffer.BlockCopy(lengthBytes, 0, frame, 2, 2);
                    Buffer.BlockCopy(Encoding.ASCII.GetBytes(cmd), 0, frame, 4, cmd.Length);
                    byte[] crc = CrcVerify.CRC(frame, 0, checked(cmd.Length + 4));
                    frame[checked(cmd.Length + 4)] = crc[0];
                    frame[checked(cmd.Length + 5)] = crc[1];
                    if (drvTcpHelper.Send(frame))
                    {
                        // Cmd holds the sent header byte while a reply is awaited and is set back
                        // to 0 once the event fires.
                        Cmd = frame[1];
                        LogHelper.Info(this + "[PIPET" + cmd + "==>" + GetHexString(frame));
                        if (CmdQueueResetEvent.WaitOne(m_nTimeOut))
                        {
                            Cmd = 0;
                            CmdQueueResetEvent.Reset();
                            error = _responseText;
                            LogHelper.Info(this + "[PIPET<==" + (IsGetData ? "成功" : "失败"));
                            return IsGetData;
                        }
                        LogHelper.Info(this + "PIPET通讯超时" + cmd);
                        // A timeout ends the loop when sub-mode recovery fails or the attempt
                        // count i reaches nSleepCount, so there are at most nSleepCount + 1
                        // attempts.
                        if (Retry() && i < nSleepCount)
                        {
                            continue;
                        }
                        return false;
                    }
                    else
                    {
                        LogHelper.Info(this + "PIPET通讯通讯写入失败" + cmd);
                    }
                    // After a failed send, the same rule applies: recovery must succeed and i must
                    // be below nSleepCount to try again.
                    if (!Retry() || i >= nSleepCount)
                    {
                        break;
                    }
                }
                // Reached only after a failed send whose retry is refused, so error ends up empty
                // and the result is false.
                error = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Sends a command and discards the reply text.
        /// </summary>
        private bool RawWrite(string cmd) => RawWrite(cmd, out _);

        public void TerminateWaitingFeedback()
        {
            // EndEvent makes any RawWrite loop stop at its next check, because this method does
            // not take CriticalSectionObj.
            EndEvent.Set();
            object obj = DrvCommunObj;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(obj, ref lockTaken);
                _receiveBytes = new byte[0];
                _frameBytes = new byte[0];
            }
            finally
            {
                if (lockTaken) Monitor.Exit(obj);
            }
            // IsGetData and _responseText are cleared before the event is set, so a woken RawWrite
            // returns false with empty error text.
            IsGetData = false;
            _responseText = string.Empty;
            _positionReadTimer.Restart();
            // The event is set six times, 10 ms apart. This covers roughly 60 ms, in case a waiter
            // resets or re-enters its wait in between.
            for (int i = 0; i < 6; i = checked(i + 1))
            {
                CmdQueueResetEvent.Set();
                Thread.Sleep(10);
            }
            EndEvent.Reset();
            LogHelper.Info(ToString() + "强制终止等待反馈");
        }

        private bool Retry()
        {
            // Recovery reopens the connection and succeeds only when Open returns 0.
            bool result = SetSubMode(IP);
            if (!result)
            {
                LogHelper.Info(this + "PIPET" + IP + "进入子模式通讯失败");
            }
            return result;
        }

        private bool SetSubMode(string ip) => Open() == 0;

        /// <summary>
        /// A plain cast with no range check; values outside the enum pass through unchanged.
        /// </summary>
        private AlarmCodeType ParseAlarmCode(int code) => (AlarmCodeType)code;

        private bool IsContinuous(List<HXTip> hXTips, out int min, out int max)
        {
            // An empty list makes Min throw InvalidOperationException.
            min = hXTips.Min(t => t.TipId);
            max = hXTips.Max(t => t.TipId);
            // True when every id from min to max is present. For example, ids {3,4,5} give true,
            // while {3,5} give false because 4 is missing.
            return Enumerable.Range(min, max - min + 1).ToList().TrueForAll(index => hXTips.Exists(t => t.TipId == index));
        }

        private HXAxis GetAxis(HXTip hXTip)
        {
            // First throws if no axis has the tip's AxisName.
            return base.AxisCollect.First(axis => axis.Name == hXTip.AxisName);
        }

        private float GetSpeed(HXAxis axis, int percent = 100)
        {
            // Scales the axis speed by two percentages. GlobalSpeed 50, Speed 200 and percent 80
            // give 0.5 × 200 × 0.8 = 80.
            return DeviceBase.GlobalSpeed * 0.01f * axis.MotionParam.Speed * percent * 0.01f;
        }

        public override int Home(HXTip hXTip)
        {
            // A disabled tip counts as success without sending, and its position is still zeroed.
            bool result = hXTip.Enable ? RawWrite(string.Format("", hXTip.TipId)) : true;
            if (result)
            {
                hXTip.TipState.VolumePosTheoretical = 0f;
            }
            return result ? 0 : -1;
        }

        public override int Home(List<HXTip> hXTips)
        {
            StringBuilder builder = new StringBuilder();
            int min, max;
            // A contiguous id range is sent in one of two forms, one for a single id and one for a
            // range. Otherwise, only the ids of enabled tips are listed.
            if (IsContinuous(hXTips, out min, out max))
            {
                if (min == max)
                {
                    builder.Append(string.Format("", min));
                }
                else
                {
                    builder.Append(string.Format("", min, max));
                }
            }
            else
            {
                int[] indexes = hXTips.FindAll(t => t.Enable).Select(t => t.TipId).ToArray();
                builder.Append(string.Join("", indexes) + "");
            }
            bool result = RawWrite(builder.ToString());
            if (result)
            {
                // On success, every tip in the list is zeroed, whether or not it was enabled.
                hXTips.ForEach(t => t.TipState.VolumePosTheoretical = 0f);
            }
            return result ? 0 : -1;
        }

        public override int Aspirate(out AlarmCodeType alarmCode, HXTip hXTip, float volume, bool isAir = false, bool aspirateChk = false)
        {
            alarmCode = default(AlarmCodeType);
            int mode = 0;
            if (aspirateChk && hXTip.IsCheckAspirate)
            {
                // For air, only the low two bits of the check mode are kept, so mode 6 becomes 6 &
                // 3 = 2.
                mode = isAir ? (hXTip.AspirateCheckMode & 3) : hXTip.AspirateCheckMode;
            }
            bool result = hXTip.Enable
                ? RawWrite(string.Format("", hXTip.TipId, mode, hXTip.TipId, (int)(volume * 100f), (int)hXTip.AspirateParam.MaxSpeed, (int)hXTip.AspirateParam.MaxSpeed / 50))
                : true;
            // The theoretical position is increased whether or not the command succeeded.
            hXTip.TipState.VolumePosTheoretical += volume;
            if (GetTipRunStatus(hXTip) == 0)
            {
                // The alarm code is filled from the tip state only when GetTipRunStatus returns 0;
                // otherwise it stays at the default.
                alarmCode = ParseAlarmCode(hXTip.TipState.State);
            }
            return result ? 0 : -1;
        }

        public override int Aspirate(out AlarmCodeType alarmCode, HXTip hXTip, float volume, bool isFollowup, float followupSpeed, float followupDistance, float sectionalArea, bool isAir = false, bool aspirateChk = false)
        {
            alarmCode = default(AlarmCodeType);
            if (!isFollowup)
            {
                // Without follow-up, the plain aspirate command is sent instead.
                return Aspirate(out alarmCode, hXTip, volume, isAir, aspirateChk);
            }
            int mode = 0;
            if (aspirateChk && hXTip.IsCheckAspirate)
            {
                mode = isAir ? (hXTip.AspirateCheckMode & 3) : hXTip.AspirateCheckMode;
            }
            bool result = hXTip.Enable
                ? RawWrite(string.Format("", hXTip.TipId, mode, hXTip.TipId, (int)(volume * 100f), (int)hXTip.AspirateParam.MaxSpeed, (int)sectionalArea))
                : true;
            hXTip.TipState.VolumePosTheoretical += volume;
            if (GetTipRunStatus(hXTip) == 0)
            {
                alarmCode = ParseAlarmCode(hXTip.TipState.State);
            }
            return result ? 0 : -1;
        }
    }
}
