/*
 * Runs aspiration on SOCON tip channels and stores each tip's motion and liquid-check parameters.
 * Aspirate sends one multi-channel command when IsAllTips accepts the list and every volume is
 * equal, and per-tip commands otherwise. In both cases it then waits for the motion, adds the
 * volume to each tip's theoretical volume, reads the tip's position, and turns device error text
 * into per-tip alarm codes. The SetVelocity overloads only write speeds and accelerations into a
 * tip's aspirate and dispense parameter sets, which Aspirate later casts to int and sends.
 * SetAspirateCheckParam pushes changed thresholds to the device and keeps the accepted ones on the
 * tip.
 */
#nullable enable
using DriverLibrary;
using SOCON.API;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace DriverManager.HXTip_SOCON_SCM4
{
    public partial class SOCONMATips : TipsBase
    {
        #region 吸液相关指令

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int Aspirate(out AlarmCodeType[] alarmCode, List<HXTip> hXTips, float[] volumes, bool isFollowup, float followupSpeed, float followupDistance, float sectionalArea, bool isAir = false, bool aspirateChk = false)
        {
            // The array is sized before the connection check, so the out parameter is assigned
            // even on the -1 return; a null list gives an empty array.
            alarmCode = new AlarmCodeType[hXTips == null ? 0 : hXTips.Count];
            if (!_connected) return -1;
            IsRunning = true;
            StringBuilder allinfo = new StringBuilder();
            // The wait limit uses the largest volume and only the first tip's MaxSpeed, with a
            // floor of 10000. For example, volume 200 at MaxSpeed 1000 gives 0.2*10*1000*2 = 4000,
            // raised to 10000; volume 1000 at MaxSpeed 500 gives 40000.
            int tipsWaitTime = Math.Max((int)(volumes.Max() / hXTips[0].AspirateParam.MaxSpeed * 10 * 1000 * 2), 
                                        10000);
            #region 批量吸液
            if (IsAllTips(hXTips) && volumes.Min() == volumes.Max())
            {
                HXTip curTip = hXTips[0];
                string errinfo = string.Empty;
                // The first tip's speed settings apply to all channels. Liquid checking is
                // requested only for liquid (not air), when the caller asks for it and the first
                // tip has IsCheckAspirate set.
                allinfo.Append(soconDevice?.AspirateByMult(volumes[0], (int)curTip.AspirateParam.MaxSpeed, (int)curTip.AspirateParam.StartSpeed, 
                    (int)curTip.AspirateParam.Acc, isFollowup, !isAir && aspirateChk && curTip.IsCheckAspirate, 
                    followupSpeed, followupDistance, false));
                List<int> tipIds = hXTips.Select(i => i.TipId).ToList();
                if(isFollowup)
                    tipIds.AddRange(hXTips.Select(i => UtilityHelper.UnitDigit(i.TipId) + SCDevice.FOLLOW_DEVICE_Z_BASE).ToList());
                allinfo.Append(errinfo = soconDevice?.WaitActionDone(tipIds, tipsWaitTime));
                // The theoretical volume is increased whether or not the wait reported an error.
                hXTips.ForEach(i => i.TipState.VolumePosTheoretical += volumes[0]);
                hXTips.ForEach(i => GetPosition(i));

                //--------------获取AlarmCode
                if (errinfo.Length > 0)
                {
                    //--------------按Id
                    string[] ss = errinfo.Split(new string[] { " ", "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    // The error text is read as tokens of the form "id:text", split on spaces and
                    // CRLF. Tokens without exactly one colon, or with a non-integer id, are
                    // skipped. For example, "3:E05 4:E07" maps tip 3 to "E05" and tip 4 to "E07".
                    // A repeated id makes Dictionary.Add throw.
                    Dictionary<int, string> dict = new Dictionary<int, string>();                   
                    for (int i = 0; i < ss.Length; i++)
                    {
                        string[] s = ss[i].Split(':');
                        int id = 0;
                        if (s.Length == 2 && int.TryParse(s[0], out id))
                        {
                            dict.Add(id, s[1]);
                        }
                    }
                    // A tip whose id does not appear in the error text keeps the default alarm
                    // code.
                    for (int i = 0; i < hXTips.Count; i++)
                    {
                        curTip = hXTips[i];
                        if (dict.ContainsKey(curTip.TipId))
                            alarmCode[i] = HandlerErrorCode(dict[curTip.TipId]);
                    }
                }
            }
            #endregion
            #region 单步操作
            else
            {
                HXTip curTip;
                string errinfo = string.Empty;
                // Every tip's command is sent before any wait begins, so all the motions have been
                // started before the first tip is waited on.
                for (int i = 0; i < hXTips.Count; i++)
                {
                    curTip = hXTips[i];
                    // Here the follow-up Z axis is the tip's unit digit plus 20, not the
                    // FOLLOW_DEVICE_Z_BASE constant used in the batch path.
                    allinfo.Append(soconDevice?.AspirateWithZ(curTip.TipId, volumes[i], (int)curTip.AspirateParam.MaxSpeed,
                                           (int)curTip.AspirateParam.StartSpeed, (int)curTip.AspirateParam.Acc, UtilityHelper.UnitDigit(curTip.TipId) + 20,
                                           isFollowup, !isAir && aspirateChk && curTip.IsCheckAspirate,false,
                                           followupSpeed, followupDistance,0,0,false,0));
                }
                for (int i = 0; i < hXTips.Count; i++)
                {
                    curTip = hXTips[i];
                    List<int> tipIds = new List<int>() { curTip.TipId };
                    if (isFollowup)
                        tipIds.Add(UtilityHelper.UnitDigit(curTip.TipId) + 20);
                    allinfo.Append(errinfo = soconDevice?.WaitActionDone(tipIds, tipsWaitTime));
                    curTip.TipState.VolumePosTheoretical += volumes[i];
                    // Each tip's alarm code comes from its own wait result, even when that result
                    // is empty.
                    alarmCode[i] = HandlerErrorCode(errinfo);
                    GetPosition(curTip);
                }
            }
            #endregion
            IsRunning = false;
            LogHelperRecord(nameof(SOCONMATips) + "-" + nameof(Aspirate), allinfo.ToString());
            // The method returns 0 only when every device response was empty; any text from any
            // command or wait gives 1.
            return string.IsNullOrEmpty(allinfo.ToString()) ? 0 : 1;
        }


        #endregion


        #region 速度参数
        /// <summary>
        /// 1-Add轴的速度、加速度、减速度设置(吸液吐液都用此组参数)
        /// </summary>
        /// <param name="hXTip">Tip盒</param>
        /// <param name="speed">速度参数,[v/10 S/s]</param>
        /// <param name="accel">加速参数,[v/10 S/s^2]</param>
        /// <param name="decel">变速参数,[v/10 S/s^2]</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int SetVelocity(HXTip hXTip, float speed, float accel, float decel)
        {
            if (!_connected) return -1;
            // A non-zero speed is scaled by 10, and start speed is set to half of it. For example,
            // speed 50 gives MaxSpeed 500 and StartSpeed 250 for both aspirate and dispense.
            if (speed != 0)
            {
                hXTip.AspirateParam.MaxSpeed = speed * 10;
                hXTip.AspirateParam.StartSpeed = hXTip.AspirateParam.MaxSpeed / 2;
                hXTip.DispenseParam.MaxSpeed = speed * 10;
                hXTip.DispenseParam.StartSpeed = hXTip.DispenseParam.MaxSpeed / 2;
            }
            else
            {
                // On zero speed MaxSpeed is reset to the default and StartSpeed to half of it.
                hXTip.AspirateParam.MaxSpeed = 1000;
                hXTip.AspirateParam.StartSpeed = hXTip.AspirateParam.MaxSpeed / 2;
                hXTip.DispenseParam.MaxSpeed = 1000;
                hXTip.DispenseParam.StartSpeed = hXTip.DispenseParam.MaxSpeed / 2;
            }
            if (accel != 0)
            {
                hXTip.AspirateParam.Acc = accel * 10;
                hXTip.DispenseParam.Acc = accel * 10;
            }
            else
            {
                // The zero-acceleration defaults differ: 20000 for aspirate and 200000 for
                // dispense.
                hXTip.AspirateParam.Acc = 20000;
                hXTip.DispenseParam.Acc = 200000;
            }
            return 0;
        }

        /// <summary>
        /// 1-Add轴的速度、加速度、减速度设置(吸液吐液用两组参数)
        /// </summary>
        /// <param name="hXTip">Tip盒</param>
        /// <param name="speedAspirate">吸液速度参数,[v/10 S/s]</param>
        /// <param name="accelAspirate">吸液加速参数,[v/10 S/s^2]</param>
        /// <param name="decelAspirate">吸液变速参数,[v/10 S/s^2]</param>
        /// <param name="speedDispense">吐液速度参数,[v/10 S/s]</param>
        /// <param name="accelDispense">吐液加速参数,[v/10 S/s^2]</param>
        /// <param name="decelDispense">吐液变速参数,[v/10 S/s^2]</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int SetVelocity(HXTip hXTip, float speedAspirate, float accelAspirate, float decelAspirate, float speedDispense, float accelDispense, float decelDispense)
        {
            if (!_connected) return -1;
            if (speedAspirate != 0)
                hXTip.AspirateParam.MaxSpeed = speedAspirate * 10;
            else
                hXTip.AspirateParam.MaxSpeed = 1000;
            // Start speed is derived after either branch, so it is always half of the MaxSpeed
            // just chosen.
            hXTip.AspirateParam.StartSpeed = hXTip.AspirateParam.MaxSpeed / 2;
            if (accelAspirate != 0)
                hXTip.AspirateParam.Acc = accelAspirate * 10;
            else
                hXTip.AspirateParam.Acc = 20000;
            if (speedDispense != 0)
                hXTip.DispenseParam.MaxSpeed = speedDispense * 10;
            else
                hXTip.DispenseParam.MaxSpeed = 5000;
            hXTip.DispenseParam.StartSpeed = hXTip.DispenseParam.MaxSpeed / 2;
            if (accelDispense != 0)
                hXTip.DispenseParam.Acc = accelDispense * 10;
            else
                hXTip.DispenseParam.Acc = 200000;
            return 0;
        }

        /// <summary>
        /// 1-设置吸头的检测参数
        /// </summary>
        /// <param name="hXTip">吸头</param>
        /// <param name="isCheckEmpty">是否检测空吸</param>
        /// <param name="isCheckBlock">是否检测堵塞</param>
        /// <param name="isCheckFoam">是否检测泡沫</param>
        /// <param name="emptyThreshhold">空吸阈值</param>
        /// <param name="blockThreshhold">堵塞阈值</param>
        /// <param name="foamThreshhold">泡沫阈值</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int SetAspirateCheckParam(HXTip hXTip, bool isCheckEmpty, bool isCheckBlock, bool isCheckFoam, float emptyThreshhold, float blockThreshhold, float foamThreshhold)
        {
            if (!_connected) return -1;
            IsRunning = true;
            // If any one check is enabled, aspiration checking is enabled for the tip. If none is
            // enabled, the method returns without contacting the device, and the stored thresholds
            // stay as they were.
            hXTip.IsCheckAspirate = isCheckEmpty || isCheckBlock || isCheckFoam;
            if (!hXTip.IsCheckAspirate)
            {
                IsRunning = false;
                return 0;
            }
            StringBuilder allinfo = new StringBuilder();
            string errInfo = string.Empty;

            // A disabled check sends a threshold of 0. An enabled check with a negative threshold
            // uses the class's stored default for that check instead.
            if (!isCheckEmpty) emptyThreshhold = 0;
            else if (emptyThreshhold < 0) emptyThreshhold = r6QoIoPIZp;

            if (!isCheckBlock) blockThreshhold = 0;
            else if (blockThreshhold < 0) blockThreshhold = jB8o2Quu1F;

            if (!isCheckFoam) foamThreshhold = 0;
            else if (foamThreshhold < 0) foamThreshhold = cANoQGHadl;

            // Only thresholds that differ from the cached value are sent. The cache is updated
            // only when the device reply is empty, so a rejected value is sent again on the next
            // call.
            if (hXTip.EmptyThreshhold != emptyThreshhold)
            {
                allinfo.Append(errInfo = soconDevice?.UpdateCheckEmptyParam(hXTip.TipId, emptyThreshhold.ToString()));
                if (errInfo.Length == 0)
                    hXTip.EmptyThreshhold = emptyThreshhold;
            }

            if (hXTip.BlockThreshhold != blockThreshhold)
            {
                allinfo.Append(errInfo = soconDevice?.UpdateCheckStuckParam(hXTip.TipId, blockThreshhold.ToString()));
                if (errInfo.Length == 0)
                    hXTip.BlockThreshhold = blockThreshhold;
            }

            if (hXTip.FoamThreshhold != foamThreshhold)
            {
                allinfo.Append(errInfo = soconDevice?.UpdateCheckFoamParam(hXTip.TipId, foamThreshhold.ToString()));
                if (errInfo.Length == 0)
                    hXTip.FoamThreshhold = foamThreshhold;
            }

            IsRunning = false;
            // Any device text from the three updates makes the result -1, though the thresholds
            // that were accepted stay cached.
            return allinfo.Length == 0 ? 0 : -1;
        }
        #endregion

    }



}
