/*
 * Sends tip-level pipetting commands as text strings carrying the tip id, through ACTIONResult for
 * motions or DecodeControlCmd for queries, and returns 0 on success or -1 otherwise. Motion
 * commands share one order of calls: CheckSendResult with 3000, then send, then CheckSendResult
 * with 100000, then ReceiveLiquidActionResult for completion and an alarm code. After a dispense
 * or drop, TipState.VolumePosTheoretical is updated on success, and GetTipPosition re-reads the
 * position on failure. Several commands resend once if the first attempt fails, and
 * do/while(false) blocks let any step exit early with ret still -1.
 */
using System;
using System.Collections.Generic;
using DataRWDalDrive;

namespace DriverManager.HXTip_CALLAVIO_SMTP2
{
    public partial class CALLAVIOTips : global::DriverLibrary.TipsBase
    {
        /// <summary>
        /// Stores speed and accel in both the aspirate and dispense parameters. It then converts
        /// speed to axis units and sends a velocity level index rather than the raw value.
        /// </summary>
        public override int SetVelocity(global::DriverLibrary.HXTip hXTip, float speed, float accel, float decel)
        {
            hXTip.AspirateParam.MaxSpeed = speed;
            hXTip.AspirateParam.Acc = accel;
            hXTip.DispenseParam.MaxSpeed = speed;
            hXTip.DispenseParam.Acc = accel;

            var hxAxis = TypeAxis(hXTip);
            int velocity = (int)AxisUnitComputing(hxAxis, speed);
            int level = 11;
            int ret = -1;
            bool ok;
            // Scans from the highest index down and keeps the first index whose entry exceeds
            // velocity. If none does, level stays 11. Example: with entries {10, 20, 30} and
            // velocity 15, index 2 is checked first, 15 < 30, so level is 2.
            for (int i = velocityLevels.Length - 1; i >= 0; i--)
            {
                if (velocity < velocityLevels[i])
                {
                    level = i;
                    break;
                }
            }

            do
            {
                // If this check fails, the command is never sent and the method returns -1.
                if (!CheckSendResult(hXTip, 3000)) break;

                ok = ACTIONResult(string.Format("CMD_SET_VELOCITY:{0}:{1}", hXTip.TipId, level));
                if (!ok)
                {
                    ok = ACTIONResult(string.Format("CMD_SET_VELOCITY:{0}:{1}", hXTip.TipId, level));
                }

                if (!CheckSendResult(hXTip, 100000)) break;

                global::DriverLibrary.AlarmCodeType alarmCodeType;
                // Both acceptance of the command and its completion must succeed for a 0 result.
                // The alarm code is not passed to the caller.
                ok &= ReceiveLiquidActionResult(hXTip, out alarmCodeType);
                ret = ok ? 0 : -1;
            } while (false);

            return ret;
        }

        public override int CheckTipIsMounted(global::DriverLibrary.HXTip hXTip, out bool check)
        {
            string sValue;
            bool ok;
            int ret = -1;

            do
            {
                // A disabled tip, or one with tip checking off, is reported as mounted with result
                // 0 without querying the device.
                if (!hXTip.IsCheckTip || !hXTip.Enable)
                {
                    check = true;
                    ret = 0;
                    break;
                }

                check = false;
                sValue = string.Empty;

                ok = DecodeControlCmd(string.Format("CMD_CHECK_TIP:{0}", hXTip.TipId), out sValue);
                // Also resends when the first reply is empty, not only when the call fails.
                if (!ok || string.IsNullOrEmpty(sValue))
                {
                    ok = DecodeControlCmd(string.Format("CMD_CHECK_TIP:{0}", hXTip.TipId), out sValue);
                }

                // Only a reply that parses to exactly 1 counts as mounted. The result depends only
                // on ok, so a non-numeric reply gives 0 with check false.
                check = int.TryParse(sValue, out int value) && value == 1;
                ret = ok ? 0 : -1;
            } while (false);
            return ret;
        }

        public override int Dispense(out global::DriverLibrary.AlarmCodeType alarmCode, global::DriverLibrary.HXTip hXTip, float volume, float suckbackVolume = 0, bool isSOPAReset = false)
        {
            bool ok;
            int velocity;
            alarmCode = global::DriverLibrary.AlarmCodeType.NONE;
            var hxAxis = TypeAxis(hXTip);
            int ret = -1;
            do
            {
                // Rounds the converted volume to the nearest axis unit. The suckback conversion
                // further down truncates instead.
                velocity = (int)Math.Round(AxisUnitComputing(hxAxis, volume));
                if (!CheckSendResult(hXTip, 3000)) break;

                // A disabled tip skips sending but still runs both checks and waits for the action
                // result.
                ok = hXTip.Enable ? ACTIONResult(string.Format("A+T:{0}:D:{1}", hXTip.TipId, velocity)) : true;
                if (!CheckSendResult(hXTip, 100000)) break;

                ok &= ReceiveLiquidActionResult(hXTip, out alarmCode);
                if (ok)
                {
                    // Example: a theoretical position of 100 after dispensing 30 becomes 70.
                    hXTip.TipState.VolumePosTheoretical = hXTip.TipState.VolumePosTheoretical - volume;
                }
                else
                {
                    // On failure the tracked position is re-read from the device instead of being
                    // adjusted.
                    GetTipPosition(hXTip);
                }
                if (!ok) break;

                // Suckback runs only for a positive volume and only after the main dispense
                // succeeded. It is a second full send-and-wait cycle.
                if (suckbackVolume > 0)
                {
                    velocity = (int)AxisUnitComputing(hxAxis, suckbackVolume);
                    if (!CheckSendResult(hXTip, 3000)) break;

                    ok = hXTip.Enable ? ACTIONResult(string.Format("CMD_SUCKBACK:{0}:{1}", hXTip.TipId, velocity)) : true;
                    if (!CheckSendResult(hXTip, 100000)) break;

                    ok &= ReceiveLiquidActionResult(hXTip, out alarmCode);
                    if (ok)
                    {
                        // Subtracts the suckback volume in the same way as the dispensed volume.
                        hXTip.TipState.VolumePosTheoretical = hXTip.TipState.VolumePosTheoretical - suckbackVolume;
                    }
                    else
                    {
                        GetTipPosition(hXTip);
                    }
                }

                ret = ok ? 0 : -1;
            } while (false);

            return ret;
        }

        public override int Dispense(out global::DriverLibrary.AlarmCodeType alarmCode, global::DriverLibrary.HXTip hXTip, float volume, bool isFollowup,
            float followupSpeed, float followupDistance, float sectionalArea, float suckbackVolume = 0, bool isSOPAReset = false)
        {
            bool ok;
            int ret = -1;
            alarmCode = global::DriverLibrary.AlarmCodeType.NONE;
            do
            {
                // When isFollowup is false, the call goes to the plain overload without
                // isSOPAReset. Otherwise nothing is sent and the method returns -1 with alarmCode
                // NONE.
                ok = isFollowup;
                if (!ok)
                {
                    ret = Dispense(out alarmCode, hXTip, volume, suckbackVolume);
                    break;
                }
            }
            while (false);

            return ret;
        }

        public override int DropDiti(global::DriverLibrary.HXTip hXTip)
        {
            //Tip版探针脱落
            bool ok;
            int ret = -1;

            do
            {
                if (!CheckSendResult(hXTip, 3000)) break;

                ok = hXTip.Enable ? ACTIONResult(string.Format("CMD_DROP_TIP:{0}", hXTip.TipId)) : true;
                if (!ok)
                {
                    ok = hXTip.Enable ? ACTIONResult(string.Format("CMD_DROP_TIP:{0}", hXTip.TipId)) : true;
                }

                if (!CheckSendResult(hXTip, 100000)) break;

                global::DriverLibrary.AlarmCodeType alarmCodeType;
                ok &= ReceiveLiquidActionResult(hXTip, out alarmCodeType);
                if (ok)
                {
                    // After a successful drop, the theoretical volume position is reset to 0.
                    hXTip.TipState.VolumePosTheoretical = 0;
                }
                else
                {
                    GetTipPosition(hXTip);
                }

                if (ok) ret = 0;
                else
                {
                    ret = -1;
                }

            } while (false);

            return ret;
        }

        public override int GetAirPressureValue(global::DriverLibrary.HXTip hXTip, out float value)
        {
            bool ok;
            int ret = -1;
            string sValue;
            value = 0;
            do
            {
                sValue = string.Empty;
                if (!CheckSendResult(hXTip, 3000)) break;

                ok = DecodeControlCmd(string.Format("CMD_AIR_PRESSURE:{0}", hXTip.TipId), out sValue);
                if (!ok)
                {
                    ok = DecodeControlCmd(string.Format("CMD_AIR_PRESSURE:{0}", hXTip.TipId), out sValue);
                }
                if (!ok) break;

                // float.TryParse uses the current culture's number format. A reply it cannot parse
                // leaves value at 0 and returns -1.
                ok = float.TryParse(sValue, out value);
                ret = ok ? 0 : -1;
            } while (false);

            return ret;
        }

        public override int SetTipParam(global::DriverLibrary.HXTip hXTip)
        {
            // Sends nothing and always reports success.
            return 0;
        }

        public override int SOPALiqDet(out global::DriverLibrary.AlarmCodeType alarmCode, global::DriverLibrary.HXTip hXTip, int delaytimeAfterMove = 200, int coefficient = 10, bool isExistLiquidInTip = false, Func<object> func = null)
        {
            alarmCode = global::DriverLibrary.AlarmCodeType.NONE;
            // Liquid detection disabled on the tip gives -1 immediately, before anything is sent.
            if (!hXTip.LiqDetEnable) return -1;

            var volumepos = hXTip.TipState.VolumePos;

            if (!CheckSendResult(hXTip, 3000)) return -1;

            // The first step sends delaytimeAfterMove in the command. The second sends coefficient
            // in the "A+T" dispense-style command format.
            var ok = ACTIONResult(string.Format("A:{0}:rand:{1}", hXTip.TipId, delaytimeAfterMove));
            if (!CheckSendResult(hXTip, 100000)) return -1;
            ok &= ReceiveLiquidActionResult(hXTip, out alarmCode);

            ok &= ACTIONResult(string.Format("A+T:{0}:D:{1}", hXTip.TipId, coefficient, isExistLiquidInTip ? 0 : 1));
            if (!CheckSendResult(hXTip, 100000)) return -1;

            ok &= ReceiveLiquidActionResult(hXTip, out alarmCode);
            // The callback runs only if every step so far succeeded, and its bool result is ANDed
            // into ok. An exception, including a failed cast of a non-bool result, is swallowed
            // and leaves ok unchanged.
            if (ok && func != null)
            {
                try
                {
                    ok &= (bool)func();
                }
                catch (Exception)
                {
                }
            }

            // Homing runs whenever the sequence reaches here, even after a failed step. Only early
            // CheckSendResult failures skip it, and a failed home also makes the result -1.
            ok &= Home(hXTip) == 0;
            return ok ? 0 : -1;
        }

        public override int GetLiquidPos(global::DriverLibrary.HXTip hXTip, out float value)
        {
            // Reports 0 as the liquid position with success, without contacting the device.
            value = 0;
            return 0;
        }

        public override int GetLiquidPos(List<global::DriverLibrary.HXTip> hXTips, out float[] value)
        {
            // Gives one zero entry per tip, or an empty array for a null list, and always returns
            // 0.
            value = hXTips != null ? new float[hXTips.Count] : new float[0];
            return 0;
        }

        public override int Stop(global::DriverLibrary.HXTip hXTip)
        {
            bool ok;
            int ret = -1;
            do
            {
                // The stop command does not use hXTip and is not preceded by CheckSendResult. It
                // is resent once on failure.
                ok = SendStopCmd();
                if (!ok)
                {
                    ok = SendStopCmd();
                }
                ret = ok ? 0 : -1;
            } while (false);

            return ret;
        }

        /// <summary>
        /// Reads the tip state and stores the parsed integer in TipState.MountState.
        /// </summary>
        public int GetTipState(global::DriverLibrary.HXTip hXTip)
        {
            bool ok;
            int ret = -1;
            try
            {
                do
                {
                    string sValue = string.Empty;

                    ok = DecodeControlCmd(string.Format("CMD_TIP_STATE:{0}", hXTip.TipId), out sValue);
                    if (!ok)
                    {
                        ok = DecodeControlCmd(string.Format("CMD_TIP_STATE:{0}", hXTip.TipId), out sValue);
                    }
                    if (!ok)
                    {
                        ret = -1;
                        break;
                    }

                    // A reply that is not an integer leaves MountState unchanged and returns -1.
                    var check = int.TryParse(sValue, out int value);
                    if (!check)
                    {
                        ret = -1;
                        break;
                    }

                    hXTip.TipState.MountState = value;
                    ret = 0;
                }
                while (false);
            }
            catch (Exception)
            {
                // Any exception, including one from a null hXTip or TipState, is turned into -1.
                ret = -1;
            }
            return ret;
        }
    }
}
