/*
 * Runs aspirate moves on SOCON tips and keeps the per-tip speed settings those moves use. The
 * SetVelocity overloads write MaxSpeed, StartSpeed and Acc into a tip's AspirateParam and
 * DispenseParam. The Aspirate overloads either read those values or take an explicit speed and
 * accel. Each Aspirate sends the command, waits with a volume-based timeout, adds the volume to
 * the tip's theoretical position, refreshes the position, logs the collected text and maps any
 * returned text to an alarm through GetUnitAlarm. All five public methods return -1 at once when
 * not connected.
 */
using DriverLibrary;
using SOCON.API;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace DriverManager.HXTip_SOCON_ST1000
{
    public partial class SOCONTips : TipsBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private AlarmCodeType GetUnitAlarm(string status)
        {
            // The text is cut to the span after the first ':' and before the first ','. For
            // example, "E:M1:1000,x" gives start 2 and end 8, which yields "M1:1000". A bare
            // "M1:1000" is cut to "1000" and so falls to the default case. A ',' that comes before
            // the first ':' makes the Substring length negative, which throws.
            int index = status.IndexOf(':');
            int index2 = status.IndexOf(',');
            AlarmCodeType alarm;
            if (index != -1 || index2 != -1)
            {
                if (index == -1)
                    index = 0;
                else
                    index++;
                if (index2 == -1)
                    index2 = status.Length - 1;
                else
                    index2--;
                status = status.Substring(index, index2 - index + 1);
            }

            // Empty text means Normal, and any text not listed here maps to SendCmdFail.
            switch (status)
            {
                case "":
                    alarm = AlarmCodeType.Normal;
                    break;
                case "C1:1000":
                    alarm = AlarmCodeType.YCloseOriginErr;
                    break;
                case "M1:1000":
                    alarm = AlarmCodeType.YOpenOriginErr;
                    break;
                case "M2:1000":
                    alarm = AlarmCodeType.ZOpenOriginErr;
                    break;
                case "M4:1000":
                    alarm = AlarmCodeType.ZFrontendingOriginErr;
                    break;
                // Two different unit codes map to the same alarm.
                case "M3:1000":
                case "C2:1000":
                    alarm = AlarmCodeType.AliCuvettePositionAFailed;
                    break;
                default:
                    alarm = AlarmCodeType.SendCmdFail;
                    break;
            }
            return alarm;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int Aspirate(out AlarmCodeType alarmCode, HXTip hXTip, float volume, bool isAir = false, bool aspirateChk = false)
        {
            string status = null;
            int ret = -1;
            int timeout = 0;
            alarmCode = AlarmCodeType.Normal;
            // When disconnected, it returns -1 with alarmCode left Normal and sends nothing to the
            // device.
            bool dontConnected = !_connected;
            if (dontConnected) return ret;
            // The check flag is passed only for non-air aspiration, and only when both aspirateChk
            // and the tip's IsCheckAspirate are true.
            status = isAir ? soconDevice?.Aspirate(hXTip.TipId, volume, (int)hXTip.AspirateParam.MaxSpeed, (int)hXTip.AspirateParam.StartSpeed, (int)hXTip.AspirateParam.Acc) : soconDevice?.Aspirate(hXTip.TipId, volume, (int)hXTip.AspirateParam.MaxSpeed, (int)hXTip.AspirateParam.StartSpeed, (int)hXTip.AspirateParam.Acc, aspirateChk && hXTip.IsCheckAspirate);
            // The timeout is volume / MaxSpeed * 20000, with a floor of 10000. For example, 1000
            // at MaxSpeed 500 gives 40000, while 100 at MaxSpeed 1000 gives 2000 and is raised to
            // 10000.
            timeout = System.Math.Max((int)(volume / hXTip.AspirateParam.MaxSpeed * 10 * 2000), 10000);
            // Command text and wait text are joined, so text from either step counts as a failure.
            // If soconDevice is null, both parts are null and the join gives "", which returns 0.
            status += soconDevice?.WaitActionDone(hXTip.TipId, timeout);
            // The theoretical volume grows even when the device reported an error.
            hXTip.TipState.VolumePosTheoretical += volume;
            if (status.Length > 0)
                alarmCode = GetUnitAlarm(status);
            GetPosition(hXTip);
            UserLogInfo((string)KUYMIxTgqeMHd1wsM8D(4056), status);
            // The method returns 0 only when neither the command nor the wait produced any text.
            ret = string.IsNullOrEmpty(status) ? 0 : -1;
            return ret;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int Aspirate(out AlarmCodeType[] alarmCode, List<HXTip> hXTips, float[] volumes, bool isAir = false, bool aspirateChk = false)
        {
            // The array is sized before the connection check, so a disconnected call still returns
            // one Normal entry per tip.
            alarmCode = hXTips == null ? new AlarmCodeType[0] : new AlarmCodeType[hXTips.Count];
            if (!_connected) return -1;
            StringBuilder status = new StringBuilder();
            HXTip hXTip;
            string stateStr;
            int timeout = 0;
            // Every tip's command is issued before any wait starts. The second loop then waits on
            // each tip in list order.
            for (int i = 0; i < hXTips.Count; i++)
            {
                hXTip = hXTips[i];
                if (isAir)
                {
                    status.Append(soconDevice?.Aspirate(hXTip.TipId, volumes[i], (int)hXTip.AspirateParam.MaxSpeed, (int)hXTip.AspirateParam.StartSpeed, (int)hXTip.AspirateParam.Acc));
                }
                else
                {
                    status.Append(soconDevice?.Aspirate(hXTip.TipId, volumes[i], (int)hXTip.AspirateParam.MaxSpeed, (int)hXTip.AspirateParam.StartSpeed, (int)hXTip.AspirateParam.Acc, aspirateChk && hXTip.IsCheckAspirate));
                }
            }
            for (int i = 0; i < hXTips.Count; i++)
            {
                hXTip = hXTips[i];
                stateStr = string.Empty;
                timeout = System.Math.Max((int)((volumes[i] / hXTip.AspirateParam.MaxSpeed * 10 * 2000)), 10000);
                // Each tip's alarm comes only from its own wait text. Command text goes into the
                // shared log but not into alarmCode.
                status.Append(stateStr = soconDevice?.WaitActionDone(hXTip.TipId, timeout));
                hXTip.TipState.VolumePosTheoretical += volumes[i];
                if (stateStr.Length > 0)
                    alarmCode[i] = GetUnitAlarm(stateStr);
                GetPosition(hXTip);
            }
            UserLogInfo((string)KUYMIxTgqeMHd1wsM8D(4056), status.ToString());
            // Any collected text returns 1 here, not the -1 the single-tip overloads use.
            return string.IsNullOrEmpty(status.ToString()) ? 0 : 1;
        }

        /// <summary>
        /// This overload uses the given speed and accel in place of the tip's stored MaxSpeed and
        /// Acc. StartSpeed still comes from the tip.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int Aspirate(out AlarmCodeType alarmCode, HXTip hXTip, float volume, float speed, float accel, float decel, bool isAir = false, bool aspirateChk = false)
        {
            string status = null;
            int ret = -1;
            int timeout = 0;
            alarmCode = AlarmCodeType.Normal;
            bool dontConnected = !this._connected;
            if (dontConnected) return ret;
            status = isAir ? soconDevice?.Aspirate(hXTip.TipId, volume, (int)speed, (int)hXTip.AspirateParam.StartSpeed, (int)accel) : soconDevice?.Aspirate(hXTip.TipId, volume, (int)speed, (int)hXTip.AspirateParam.StartSpeed, (int)accel, aspirateChk && hXTip.IsCheckAspirate);
            // The timeout follows the explicit speed. For example, volume 200 at speed 100 gives
            // 40000.
            timeout = System.Math.Max((int)(volume / speed * 10 * 2000), 10000);
            status += soconDevice?.WaitActionDone(hXTip.TipId, timeout);
            hXTip.TipState.VolumePosTheoretical += volume;
            if (status.Length > 0)
                alarmCode = GetUnitAlarm(status);
            GetPosition(hXTip);
            UserLogInfo((string)KUYMIxTgqeMHd1wsM8D(4056), status);
            ret = string.IsNullOrEmpty(status) ? 0 : -1;
            return ret;
        }

        /// <summary>
        /// 设置速度（只有运动速度，没有方向）
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int SetVelocity(HXTip hXTip, float speed, float accel, float decel)
        {
            int ret = 0;
            bool DontConnected = !_connected;
            if (DontConnected) return -1;
            // Speed is scaled by 10, and the start speed is half of that. For example, 50 gives
            // MaxSpeed 500 and StartSpeed 250 for both aspirate and dispense.
            if (speed != 0)
            {
                hXTip.AspirateParam.MaxSpeed = speed * 10f;
                hXTip.AspirateParam.StartSpeed = hXTip.AspirateParam.MaxSpeed / 2f;
                hXTip.DispenseParam.MaxSpeed = speed * 10f;
                hXTip.DispenseParam.StartSpeed = hXTip.DispenseParam.MaxSpeed / 2f;
            }
            else
            {
                // On zero speed the max speeds reset to 1000 and the start speeds to half of it.
                hXTip.AspirateParam.MaxSpeed = 1000f;
                hXTip.AspirateParam.StartSpeed = hXTip.AspirateParam.MaxSpeed / 2f;
                hXTip.DispenseParam.MaxSpeed = 1000f;
                hXTip.DispenseParam.StartSpeed = hXTip.DispenseParam.MaxSpeed / 2f;
            }
            // A zero accel gives different defaults: 20000 for aspirate and 200000 for dispense.
            // Otherwise accel * 10 is used for both.
            if (accel != 0)
            {
                hXTip.AspirateParam.Acc = accel * 10f;
                hXTip.DispenseParam.Acc = accel * 10f;
            }
            else
            {
                hXTip.AspirateParam.Acc = 20000f;
                hXTip.DispenseParam.Acc = 200000f;
            }
            return ret;
        }

        /// <summary>
        /// Aspirate and dispense are set independently here, each using the same x10 scaling and
        /// half-speed start as the single-set overload.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int SetVelocity(HXTip hXTip, float speedAspirate, float accelAspirate, float decelAspirate, float speedDispense, float accelDispense, float decelDispense)
        {
            int ret = 0;
            bool DontConnected = !_connected;
            if (DontConnected) return -1;
            if (speedAspirate != 0)
                hXTip.AspirateParam.MaxSpeed = speedAspirate * 10f;
            else
                hXTip.AspirateParam.MaxSpeed = 1000f;
            // The start speed is derived after either branch, so it always tracks the final
            // MaxSpeed.
            hXTip.AspirateParam.StartSpeed = hXTip.AspirateParam.MaxSpeed / 2f;
            if (accelAspirate != 0)
                hXTip.AspirateParam.Acc = accelAspirate * 10f;
            else
                hXTip.AspirateParam.Acc = 20000f;

            // A zero dispense speed defaults to 5000 here, while the single-set overload uses
            // 1000.
            if (speedDispense != 0)
                hXTip.DispenseParam.MaxSpeed = speedDispense * 10f;
            else
                hXTip.DispenseParam.MaxSpeed = 5000f;
            hXTip.DispenseParam.StartSpeed = hXTip.DispenseParam.MaxSpeed / 2f;
            if (accelDispense != 0)
                hXTip.DispenseParam.Acc = accelDispense * 10f;
            else
                hXTip.DispenseParam.Acc = 200000f;
            return ret;
        }

    }
}
