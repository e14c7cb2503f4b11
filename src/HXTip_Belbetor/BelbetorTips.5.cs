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
        /// <summary>
        /// Sends one framed command and waits for the reply, reconnecting and retrying on write
        /// failure or timeout. Returns false at once if a termination is pending. Concurrent
        /// callers are serialized by the outer lock.
        /// </summary>
        private bool RawWrite(string cmd, out string error)
        {
            lock (tZ15xnYGgQ)
            {
                for (int i = 0; ; i = checked(i + 1))
                {
                    error = string.Empty;
                    // TerminateWaitingFeedback sets this event; checking it on every pass lets a
                    // forced stop end the retry loop without sending again.
                    bool flag = YNP54DLaZR.WaitOne(1);
                    if (flag)
                    {
                        return false;
                    }
                    base._connected = (w72582VB0h != null && w72582VB0h.Connected);
                    bool flag2 = !base._connected;
                    if (flag2)
                    {
                        Connect();
                    }
                    bool flag3 = !base._connected;
                    if (flag3)
                    {
                        base.WriteLog(ToString() + "连接PIPET失败");
                        return false;
                    }
                    // Receive buffers are cleared under the same lock the receive side is assumed
                    // to use, so a reply left over from an earlier command cannot complete this
                    // one.
                    lock (Fti5EaXXWg)
                    {
                        bG35lScaZX = new byte[0];
                        vEL5DLN7ds = new byte[0];
                    }
                    SGZ5Ngl5ku.Reset();
                    Thread.Sleep(gvB53XMspS);
                    // Frame layout: two header bytes, a 2-byte big-endian payload length, the
                    // ASCII payload, then a 2-byte CRC over everything before it. A 3-character
                    // command gives a 9-byte frame with the CRC over bytes 0..6.
                    byte[] array = new byte[checked(cmd.Length + 6)];
                    array[0] = 170;
                    array[1] = 81;
                    byte[] array2 = BitConverter.GetBytes((ushort)cmd.Length);
                    // BitConverter is little-endian on this platform, so the reversal puts the
                    // length high byte first; a length of 300 is sent as 0x01 0x2C.
                    Array.Reverse(array2);
                    Buffer.BlockCopy(array2, 0, array, 2, 2);
                    Buffer.BlockCopy(Encoding.ASCII.GetBytes(cmd), 0, array, 4, cmd.Length);
                    byte[] array3 = CrcVerify.CRC(array, 0, checked(cmd.Length + 4));
                    array[checked(cmd.Length + 4)] = array3[0];
                    array[checked(cmd.Length + 5)] = array3[1];
                    bool flag6 = w72582VB0h.Write(array);
                    if (flag6)
                    {
                        // The sent command byte is stored before waiting so the reply can be
                        // matched to it; it is cleared once a reply arrives.
                        jGQ5Vg2ScN = array[1];
                        base.WriteLog(this + "[PIPET" + cmd + "==>" + owZFid9oEO(array));
                        bool flag7 = SGZ5Ngl5ku.WaitOne(vPJ5KqeOMk);
                        if (flag7)
                        {
                            jGQ5Vg2ScN = 0;
                            SGZ5Ngl5ku.Reset();
                            error = FeL5By8jsi;
                            base.WriteLog(this + "[PIPET<==" + (XD15u6evgW ? "成功" : "失败"));
                            return XD15u6evgW;
                        }
                        base.WriteLog(this + "PIPET通讯超时" + cmd);
                        // A timeout ends the loop when sub-mode recovery fails or the attempt
                        // count i reaches fZB5HG0hMy, so there are at most fZB5HG0hMy + 1
                        // attempts.
                        bool flag8 = !Retry() || i >= fZB5HG0hMy;
                        if (!flag8)
                        {
                            continue;
                        }
                        return false;
                    }
                    else
                    {
                        base.WriteLog(this + "PIPET通讯通讯写入失败" + cmd);
                    }
                    bool flag4 = !Retry() || i >= fZB5HG0hMy;
                    if (flag4)
                    {
                        break;
                    }
                }
                error = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Clears state and pulses the reply event several times, 10 ms apart, so a RawWrite that
        /// is between Reset and WaitOne still gets released.
        /// </summary>
        public void TerminateWaitingFeedback()
        {
            YNP54DLaZR.Set();
            object obj = Fti5EaXXWg;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(obj, ref lockTaken);
                vEL5DLN7ds = new byte[0];
                bG35lScaZX = new byte[0];
            }
            finally
            {
                if (lockTaken) Monitor.Exit(obj);
            }
            XD15u6evgW = false;
            FeL5By8jsi = string.Empty;
            gp95RsE90v.Restart();
            for (int i = 0; i < 6; i = checked(i + 1))
            {
                SGZ5Ngl5ku.Set();
                Thread.Sleep(10);
            }
            // The stop flag is cleared again here, so only a wait already under way at this moment
            // is cancelled.
            YNP54DLaZR.Reset();
            base.WriteLog(ToString() + "强制终止等待反馈");
        }

        private bool Retry()
        {
            bool result = SetSubMode(IP);
            if (!result)
            {
                base.WriteLog(this + "PIPET" + IP + "进入子模式通讯失败");
            }
            return result;
        }

        /// <summary>
        /// True when the tip indexes cover min..max with no gaps; duplicates are allowed. Min and
        /// Max throw on an empty list.
        /// </summary>
        private bool IsContinuous(List<HXTip> hXTips, out int min, out int max)
        {
            min = hXTips.Min(t => t.Index);
            max = hXTips.Max(t => t.Index);
            return Enumerable.Range(min, max - min + 1).ToList().TrueForAll(index => hXTips.Exists(t => t.Index == index));
        }

        private HXAxis GetAxis(HXTip hXTip)
        {
            return base.AxisCollect.First(axis => axis.Name == hXTip.AxisName);
        }

        /// <summary>
        /// Both percentages scale the axis speed; GlobalSpeed 50 and percent 80 give 0.4 of
        /// AxisParam.Speed.
        /// </summary>
        private float GetSpeed(HXAxis axis, int percent = 100)
        {
            return DeviceBase.GlobalSpeed * 0.01f * axis.AxisParam.Speed * percent * 0.01f;
        }

        public override int Home(HXTip hXTip)
        {
            bool result = hXTip.Enable ? dTdFVRtNbc(string.Format("", hXTip.Index)) : true;
            if (result)
            {
                // The tracked volume is reset only when the home succeeds. A disabled tip counts
                // as a success.
                hXTip.Status.Volume = 0f;
            }
            return result ? 0 : -1;
        }

        public override int Home(List<HXTip> hXTips)
        {
            StringBuilder builder = new StringBuilder();
            int min, max;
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
                // Only non-contiguous sets drop disabled tips. Contiguous ranges include every
                // index and set every volume to zero.
                int[] indexes = hXTips.FindAll(t => t.Enable).Select(t => t.Index).ToArray();
                builder.Append(string.Join("", indexes) + "");
            }
            bool result = dTdFVRtNbc(builder.ToString());
            if (result)
            {
                hXTips.ForEach(t => t.Status.Volume = 0f);
            }
            return result ? 0 : -1;
        }

        public override int Aspirate(out AlarmCodeType alarmCode, HXTip hXTip, float volume, bool isAir = false, bool aspirateChk = false)
        {
            alarmCode = default(AlarmCodeType);
            int mode = 0;
            if (aspirateChk && hXTip.LiquidDetect)
            {
                // For air aspiration only the low two bits of the detect mode are kept.
                mode = isAir ? (hXTip.DetectMode & 3) : hXTip.DetectMode;
            }
            bool result = hXTip.Enable
                ? dTdFVRtNbc(string.Format("", hXTip.Index, mode, hXTip.Index, (int)(volume * 100f), (int)hXTip.LiquidParam.AspirateSpeed, (int)hXTip.LiquidParam.AspirateSpeed / 50))
                : true;
            // Volume is added even when the command fails, so tracked volume can differ from the
            // real volume after an error.
            hXTip.Status.Volume += volume;
            if (GetTipRunStatus(hXTip) == 0)
            {
                alarmCode = tqvFmYHlEu(hXTip.Status.ErrorCode);
            }
            return result ? 0 : -1;
        }

        public override int Aspirate(out AlarmCodeType alarmCode, HXTip hXTip, float volume, bool isFollowup, float followupSpeed, float followupDistance, float sectionalArea, bool isAir = false, bool aspirateChk = false)
        {
            alarmCode = default(AlarmCodeType);
            if (!isFollowup)
            {
                return Aspirate(out alarmCode, hXTip, volume, isAir, aspirateChk);
            }
            int mode = 0;
            if (aspirateChk && hXTip.LiquidDetect)
            {
                mode = isAir ? (hXTip.DetectMode & 3) : hXTip.DetectMode;
            }
            bool result = hXTip.Enable
                ? dTdFVRtNbc(string.Format("", hXTip.Index, mode, hXTip.Index, (int)(volume * 100f), (int)hXTip.LiquidParam.AspirateSpeed, (int)sectionalArea))
                : true;
            hXTip.Status.Volume += volume;
            if (GetTipRunStatus(hXTip) == 0)
            {
                alarmCode = tqvFmYHlEu(hXTip.Status.ErrorCode);
            }
            return result ? 0 : -1;
        }
    }
}
