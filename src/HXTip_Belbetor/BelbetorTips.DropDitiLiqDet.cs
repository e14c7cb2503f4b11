/*
 * Builds text commands for the tip device and sends them with SendString. The commands cover
 * dispensing with follow-up, dropping tips, reading air pressure, writing liquid-detection
 * parameters and SOPA liquid detection. Each HXTip's TipState is then updated from the outcome.
 * The multi-tip methods share one addressing scheme. When IsContinuous reports a run of tips, they
 * are addressed as one id or as "first_last". Otherwise the enabled TipIds are joined with commas,
 * or each enabled tip gets its own segment separated by "|". The two SOPALiqDet overloads without
 * position arguments send nothing and return -1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using DriverLibrary;

namespace DriverManager.HXTip_Belbetor
{
    /// <summary>
    /// 吸头类
    /// </summary>
    public partial class BelbetorTips : TipsBase
    {
        /// <summary>
        /// 排液（多个吸头）
        /// </summary>
        /// <param name="alarmCode">报警码</param>
        /// <param name="hXTips">吸头结构体</param>
        /// <param name="volumes">排液液量</param>
        /// <param name="isFollowup">是否启用跟随</param> 
        /// <param name="followupSpeed">跟随速度(单位：mm/s)</param>
        /// <param name="followupDistance">跟随距离(单位：mm)</param> 
        /// <param name="sectionalArea">枪头截面积(单位：mm2)</param> 
        /// <param name="suckbackVolumes">回吸液量</param>
        /// <param name="isSOPAReset"></param>
        /// <returns>
        /// <para> 0: 操作成功</para>
        /// <para> -1: 操作失败</para>
        /// </returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int Dispense(out AlarmCodeType[] alarmCode, List<HXTip> hXTips, float[] volumes, bool isFollowup, float followupSpeed, float followupDistance, float sectionalArea, float[] suckbackVolumes = null, bool isSOPAReset = false)
        {
            // alarmCode is sized to the tip list so callers can index it per tip, and a null list
            // gives an empty array.
            alarmCode = hXTips == null ? new AlarmCodeType[0] : new AlarmCodeType[hXTips.Count];
            // Only the follow-up path builds DISPA here. Without follow-up, the work goes to the
            // Dispense overload that takes suckback volumes and a flag, and that flag is passed as
            // false.
            if (isFollowup)
            {
                // All three branches fill this builder, and it is sent once as a single string.
                StringBuilder cmdBuilder = new StringBuilder();
                // The first tip's AspirateParam.MaxSpeed is the speed for the whole batch in the
                // two shared-command branches.
                HXTip hXTip = hXTips[0];
                // A shared command needs all volumes to be equal. Suckback volumes must be null,
                // have a different length from the tip list, or all be equal. suckbackVolumes
                // never appears in the command text. Volumes are sent as truncated hundredths, so
                // 12.5 becomes 1250.
                if (IsContinuous(hXTips, out var axisId, out var lockedId) &&
                volumes.Min() == volumes.Max() &&
                (suckbackVolumes == null || suckbackVolumes.Length != hXTips.Count ? true : suckbackVolumes.Min() == suckbackVolumes.Max()))
                {
                    // One tip (min == max id) is addressed by its id alone, a run of tips as
                    // "min_max".
                    if (axisId == lockedId)
                        cmdBuilder.Append(string.Format("DISPA {0} {1} {2} {3} 1000", axisId, (int)(volumes[0] * 100), (int)hXTip.AspirateParam.MaxSpeed, (int)sectionalArea));
                    else
                        cmdBuilder.Append(string.Format("DISPA {0}_{1} {2} {3} {4} 1000", axisId, lockedId, (int)(volumes[0] * 100), (int)hXTip.AspirateParam.MaxSpeed, (int)sectionalArea));
                }
                else if (volumes.Min() == volumes.Max() &&
                (suckbackVolumes == null || suckbackVolumes.Length != hXTips.Count ? true : suckbackVolumes.Min() == suckbackVolumes.Max()))
                {
                    // This branch handles non-continuous tips with equal volumes. Only enabled
                    // tips are listed, so enabled ids 1, 3 and 4 give "DISPA 1,3,4 ...".
                    int[] axisIds = hXTips.FindAll(c => c.Enable).Select(c => c.TipId).ToArray();
                    cmdBuilder.Append(string.Format("DISPA {0} {1} {2} {3} 1000", string.Join(",", axisIds), (int)(volumes[0] * 100), (int)hXTip.AspirateParam.MaxSpeed, (int)sectionalArea));
                }
                else
                {
                    // lastIdx is the index of the last enabled tip, so "|" goes only between
                    // enabled tips. For example, with four tips and the fourth disabled, lastIdx
                    // is 2 and the third tip gets the #GATHER# tail.
                    int lastIdx = hXTips.FindLastIndex(c => c.Enable);
                    for (int i = 0; i < hXTips.Count; i++)
                    {
                        // hXTip is reassigned per tip, so each segment uses that tip's own
                        // MaxSpeed rather than the first tip's.
                        hXTip = hXTips[i];
                        if (!hXTip.Enable)
                            continue;
                        // Per-tip commands carry their own volume. The last enabled tip is followed by
                        // a #GATHER# list of the pure-axis tips instead of a separator.
                        cmdBuilder.Append(string.Format("DISPA {0}_{1} {2} 0 {3} {4} 1000", hXTip.TipId, hXTip.LockedAxisId, (int)(volumes[i] * 100), (int)hXTip.AspirateParam.MaxSpeed, (int)sectionalArea));
                        // Disabled tips were skipped by the continue above, so they can never be
                        // the one that receives the tail.
                        if (i < lastIdx)
                            cmdBuilder.Append('|');
                        else
                        {
                            // A tip counts as pure-axis when its TipId equals its LockedAxisId. If
                            // there are none, string.Join yields an empty list and the tail is
                            // "#GATHER #".
                            IEnumerable<int> pureAxisIds = hXTips.FindAll(c => c.Enable && c.TipId == c.LockedAxisId).Select(c => c.TipId);
                            cmdBuilder.Append("#GATHER " + string.Join(",", pureAxisIds) + "#");
                        }
                    }
                }
                // The return value depends only on SendString. The volume updates that follow
                // never change it.
                bool isSuccess = SendString(cmdBuilder.ToString());
                if (isSuccess)
                {
                    // The loop runs over every tip in the list, enabled or not, and indexes
                    // volumes by position. volumes therefore needs at least as many entries as
                    // hXTips.
                    for (int i = 0; i < hXTips.Count; i++)
                    {
                        hXTip = hXTips[i];
                        // For example, a tip at 50 that dispenses 20 ends with a theoretical
                        // volume of 30.
                        hXTip.TipState.VolumePosTheoretical -= volumes[i];//理论液位高度
                    }
                }
                else
                {
                    // After a failed send, GetTipRunStatus is queried. Only if it returns 0 are
                    // per-tip alarms parsed and the volumes still subtracted. The method returns
                    // -1 either way.
                    if (GetTipRunStatus(hXTips) == 0)
                    {
                        for (int i = 0; i < hXTips.Count; i++)
                        {
                            hXTip = hXTips[i];
                            // Each alarm comes from that tip's TipState.State through
                            // ParseAlarmCode, at the same index as the tip.
                            alarmCode[i] = ParseAlarmCode(hXTip.TipState.State);
                            hXTip.TipState.VolumePosTheoretical -= volumes[i];
                        }
                    }
                }
                return isSuccess ? 0 : -1;
            }
            else
            {
                return Dispense(out alarmCode, hXTips, volumes, suckbackVolumes, false);
            }
        }

        /// <summary>
        /// 丢弃吸头（单个吸头）
        /// </summary>
        /// <param name="hXTip"></param>
        /// <returns>
        /// <para> 0: 操作成功</para>
        /// <para> -1: 操作失败</para>
        /// </returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int DropDiti(HXTip hXTip)
        {
            // A disabled tip sends nothing and counts as success, so its theoretical volume is
            // still reset to 0. DropDitiSpeed is truncated to an int in the command.
            var ret = hXTip.Enable ? SendString(string.Format("DROPM {0} {1}", hXTip.TipId, (int)hXTip.DropDitiSpeed)) : true;
            if (ret)
                hXTip.TipState.VolumePosTheoretical = 0;
            // The result is only the send result, and 0 and -1 follow the documented return codes.
            return ret ? 0 : -1;
        }

        /// <summary>
        /// 丢弃吸头（多个吸头）
        /// </summary>
        /// <param name="hXTips"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int DropDiti(List<HXTip> hXTips)
        {
            // Tips are addressed the same way as in Dispense. The first tip's DropDitiSpeed is
            // used for every tip.
            StringBuilder cmdBuilder = new StringBuilder();
            HXTip hXTip = hXTips[0];
            if (IsContinuous(hXTips, out var axisId, out var lockedId))
            {
                // If the run is a single tip, it is addressed by its id alone rather than as
                // "id_id".
                if (axisId == lockedId)
                    cmdBuilder.Append(string.Format("DROPM {0} {1}", axisId, (int)hXTip.DropDitiSpeed));
                else
                    cmdBuilder.Append(string.Format("DROPM {0}_{1} {2}", axisId, lockedId, (int)hXTip.DropDitiSpeed));
            }
            else
            {
                // In the comma-list fallback, only enabled tips are named in the DROPM command.
                int[] axisIds = hXTips.FindAll(c => c.Enable).Select(c => c.TipId).ToArray();
                cmdBuilder.Append(string.Format("DROPM {0} {1}", string.Join(",", axisIds), (int)hXTip.DropDitiSpeed));
            }
            bool isSuccess = SendString(cmdBuilder.ToString());
            // On success, every tip in the list is cleared with Clear(), including disabled tips
            // that were not in the command.
            if (isSuccess)
                hXTips.ForEach(c => c.Clear());
            return isSuccess ? 0 : -1;

        }

        /// <summary>
        /// 获取气压值
        /// </summary>
        /// <param name="hXTip">吸头结构体</param>
        /// <param name="value">气压值</param>
        /// <returns>
        /// <para> 0: 操作成功</para>
        /// <para> -1: 操作失败</para>
        /// </returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int GetAirPressureValue(HXTip hXTip, out float value)
        {
            // The return code and the value come straight from GetTipVolume, which is called with
            // this tip's id and the fixed 8192 and 4. The multi-tip overload uses the same pair.
            return GetTipVolume(hXTip.TipId.ToString(), 8192, 4, out value);
        }

        /// <summary>
        /// 获取气压值
        /// </summary>
        /// <param name="hXTips">吸头结构体</param>
        /// <param name="value">气压值</param>
        /// <returns>
        /// <para> 0: 操作成功</para>
        /// <para> -1: 操作失败</para>
        /// </returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int GetAirPressureValue(List<HXTip> hXTips, out float[] value)
        {

            int returnValue = 0;
            // value starts with one slot per tip. In the continuous branch it is replaced by
            // GetMultTipsVolume's own out array, requested for hXTips.Count entries.
            value = new float[hXTips.Count];
            if (IsContinuous(hXTips, out var axisId, out var lockedId))
            {
                // A one-tip run is addressed by its id alone, and a longer run as "first_last"
                // inside $INSQ.
                if (axisId == lockedId)
                    returnValue = GetMultTipsVolume(string.Format("$INSQ {0} 8192 4", axisId), 8192, 4, hXTips.Count, out value);
                else
                    returnValue = GetMultTipsVolume(string.Format("$INSQ {0}_{1} 8192 4", axisId, lockedId), 8192, 4, hXTips.Count, out value);
            }
            else
            {
                // The fallback queries only enabled ids and maps each result back to its tip's
                // position. For ids 2, 5 and 7 with 5 disabled, the query is "2,7", result[0] goes
                // to value[0], result[1] to value[2], and value[1] is 0.
                List<int> axisIds = hXTips.FindAll(c => c.Enable).Select(c => c.TipId).ToList();
                float[] result = new float[axisIds.Count];
                returnValue = GetMultTipsVolume(string.Join(",", axisIds) ?? "", 8192, 4, axisIds.Count, out result);
                for (int i = 0; i < hXTips.Count; i++)
                {
                    if (hXTips[i].Enable)
                    {
                        // The lookup is by TipId, so the mapping is only one-to-one when enabled
                        // tips have distinct ids. A repeated id would read the first matching
                        // result.
                        int index = axisIds.FindIndex(c => c == hXTips[i].TipId);
                        value[i] = result[index];
                    }
                    else
                        value[i] = 0;
                }
            }
            // The return code is GetMultTipsVolume's, even when some entries were filled with 0
            // for disabled tips.
            return returnValue;
        }

        /// <summary>
        /// 吸头参数
        /// </summary>
        /// <param name="hXTip"></param>
        /// <returns>
        /// <para> 0: 操作成功</para>
        /// <para> -1: 操作失败</para>
        /// </returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int SetTipParam(HXTip hXTip)
        {
            // If the device is not connected, -1 is returned before anything is sent.
            if (!_connected)
                return -1;
            int ret = 0;
            // Parameters are written only for tips that are both enabled and have liquid detection
            // on. Any other tip returns 0 without sending.
            if (hXTip.Enable && hXTip.LiqDetEnable)
            {
                // The four SendSetStr results are summed. A nonzero total therefore means at least
                // one of the four writes returned nonzero.
                ret = SendSetStr(hXTip.TipId.ToString(), 8192, 60, hXTip.PressureThreshold);
                ret += SendSetStr(hXTip.TipId.ToString(), 8192, 70, hXTip.PressureSampleTime);
                ret += SendSetStr(hXTip.TipId.ToString(), 8192, 71, hXTip.PressureFilterLevel);
                ret += SendSetStr(hXTip.TipId.ToString(), 8192, 72, hXTip.PressureSensitivity);
            }
            return ret;
        }

        /// <summary>
        /// SOPA 液位探测（单个吸头）
        /// </summary>
        /// <param name="alarmCode">报警码</param>
        /// <param name="hXTip">吸头结构体</param>
        /// <param name="delaytimeAfterMove">移动后延时时间</param>
        /// <param name="coefficient">探测灵敏度</param>
        /// <param name="isExistLiquidInTip">吸头内是否有液体</param>
        /// <param name="func">回调函数</param>
        /// <returns>
        /// <para> -1: 操作失败</para>
        /// </returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int SOPALiqDet(out AlarmCodeType alarmCode, HXTip hXTip, int delaytimeAfterMove = 200,
            int coefficient = 10, bool isExistLiquidInTip = false, Func<object> func = null)
        {
            // This overload reports no alarm, never touches the device, and always returns -1.
            alarmCode = 0;
            return -1;
        }

        /// <summary>
        /// SOPA 液位探测（多个吸头）
        /// </summary>
        /// <param name="alarmCode">报警码</param>
        /// <param name="hXTips">多个吸头结构体</param>
        /// <param name="delaytimeAfterMove">移动后延时时间</param>
        /// <param name="coefficient">探测灵敏度</param>
        /// <param name="isExistLiquidInTip">吸头内是否有液体</param>
        /// <param name="funcs">回调函数</param>
        /// <returns>
        /// <para> -1: 操作失败</para>
        /// </returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int SOPALiqDet(out AlarmCodeType[] alarmCode, List<HXTip> hXTips, int delaytimeAfterMove = 200,
            int coefficient = 10, bool isExistLiquidInTip = false, List<Func<object>> funcs = null)
        {
            // alarmCode is sized like the other multi-tip methods, but nothing is sent and -1 is
            // always returned.
            alarmCode = hXTips == null ? new AlarmCodeType[0] : new AlarmCodeType[hXTips.Count];
            return -1;
        }

        /// <summary>
        /// SOPA 液位探测（单个吸头，非穿层吸液）
        /// </summary>
        /// <param name="alarmCode">报警码</param>
        /// <param name="hXTip">吸头结构体</param>
        /// <param name="movetoSpeed">下潜速度</param>
        /// <param name="detSpeed">探测速度</param>
        /// <param name="startPos">下潜起始位置</param>
        /// <param name="maxPos">最大下潜位置</param>
        /// <param name="isMicroVol">是否启用微量模式</param>
        /// <param name="delaytimeAfterMove">移动后延时时间</param>
        /// <param name="coefficient">探测灵敏度</param>
        /// <param name="isExistLiquidInTip">吸头内是否有液体</param>
        /// <param name="func">回调函数</param>
        /// <returns>
        /// <para> 0: 操作成功</para>
        /// <para> -1: 操作失败</para>
        /// </returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int SOPALiqDet(out AlarmCodeType alarmCode, HXTip hXTip, float movetoSpeed, float detSpeed,
            float startPos, float maxPos, bool isMicroVol = true, int delaytimeAfterMove = 200, int coefficient = 10,
            bool isExistLiquidInTip = false, Func<object> func = null)
        {
            alarmCode = 0;
            // A disabled tip returns success with no motion. An enabled tip with LiqDetEnable off
            // returns -1 while alarmCode stays 0.
            if (!hXTip.Enable)
                return 0;
            if (!hXTip.LiqDetEnable)
                return -1;
            bool isSuccess = false;
            // In simulation the position check is skipped. If the check fails, nothing is sent and
            // -1 is returned with alarmCode still 0.
            if (IsSimulation() || CheckTipPos(new List<HXTip>() { hXTip }, new float[] { startPos }))
            {
                // When liquid is already in the tip, detSpeed is clamped to 1 through 5, micro
                // mode is forced off, coefficient is raised to at least 20 and delaytimeAfterMove
                // to at least 500. For example, a detSpeed of 8 becomes 5.
                if (isExistLiquidInTip)
                {
                    if (detSpeed <= 0)
                        detSpeed = 1;

                    if (detSpeed > 5)
                        detSpeed = 5;
                    isMicroVol = false;
                    if (coefficient < 20)
                        coefficient = 20;
                    if (delaytimeAfterMove < 500)
                        delaytimeAfterMove = 500;
                }
                else
                {
                    // Without liquid in the tip, detSpeed is clamped to 1 through 20. A zero or
                    // negative speed becomes 1, so the timeout division below never divides by
                    // zero.
                    if (detSpeed <= 0)
                        detSpeed = 1;
                    else if (detSpeed > 20)
                        detSpeed = 20;
                }
                // As in the multi-tip overload, a failed CheckLimits ends the call before detection.
                isSuccess = CheckLimits(hXTip, coefficient) == 0;
                if (!isSuccess)
                    return -1;
                // The timeout is the travel distance divided by the speed, times 1000. For
                // startPos 10, maxPos 40 and detSpeed 5, that is 30 / 5 * 1000 = 6000.
                int timeout = (int)(Math.Abs(maxPos - startPos) / detSpeed * 1000);
                // maxPos and detSpeed are scaled by 1000 and truncated, so 40 becomes 40000 and 5
                // becomes 5000. movetoSpeed and func are not used in the command.
                isSuccess = SendString(string.Format("MR {0} RA {1} NV {2} RV {3} WAKEUP {0} RELMOVEA {0} {4} {5} {6} PG 0 RA 1000000 WAKEUP {0} {7} {0};", hXTip.TipId, (int)(maxPos * 1000), (int)(detSpeed * 1000), delaytimeAfterMove, hXTip.TipId, timeout, isMicroVol ? 1 : 0, hXTip.TipId));

                // There is a fixed 100 ms pause between sending the command and reading the liquid
                // state.
                Thread.Sleep(100);
                if (GetLiquidState(hXTip, out var result) == 0)
                {
                    // The result read back from the device must equal 1 for success. If the status
                    // read itself fails, isSuccess keeps the value from SendString.
                    isSuccess &= result == 1;
                }


                // A failed send or a device result other than 1 gives the LiqDet alarm.
                if (!isSuccess)
                    alarmCode = AlarmCodeType.LiqDet;


                // The Z position is read after every attempt that passed the position check,
                // whether detection succeeded or not.
                GetZPosition(hXTip);
            }

            return isSuccess ? 0 : -1;
        }


        /// <summary>
        /// SOPA 液位探测（多个吸头，非穿层吸液）
        /// </summary>
        /// <param name="alarmCode">报警码</param>
        /// <param name="hXTips">多个吸头结构体</param>
        /// <param name="movetoSpeed">下潜速度</param>
        /// <param name="detSpeed">探测速度</param>
        /// <param name="startPos">下潜起始位置</param>
        /// <param name="maxPos">最大下潜位置</param>
        /// <param name="isMicroVol">是否启用微量模式</param>
        /// <param name="delaytimeAfterMove">移动后延时时间</param>
        /// <param name="coefficient">探测灵敏度</param>
        /// <param name="isExistLiquidInTip">吸头内是否有液体</param>
        /// <param name="funcs">回调函数</param>
        /// <returns>
        /// <para> 0: 操作成功</para>
        /// <para> -1: 操作失败</para>
        /// </returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int SOPALiqDet(out AlarmCodeType[] alarmCode, List<HXTip> hXTips, float movetoSpeed, float detSpeed,
            float[] startPos, float[] maxPos, bool isMicroVol = true, int delaytimeAfterMove = 200, int coefficient = 10,
            bool isExistLiquidInTip = false, List<Func<object>> funcs = null)
        {
            // alarmCode is sized to the tip list so the device results can be read per tip.
            alarmCode = hXTips == null ? new AlarmCodeType[0] : new AlarmCodeType[hXTips.Count];
            bool isSuccess = false;
            StringBuilder cmdBuilder = new StringBuilder();
            HXTip hXTip;
            HXAxis hxp = GetAxis(hXTips[0]);
            // As in the single-tip overload, tip position is checked against startPos.
            if (IsSimulation() || CheckTipPos(hXTips, startPos))
            {
                if (isExistLiquidInTip)
                {
                    if (detSpeed <= 0)
                        detSpeed = 1;

                    if (detSpeed > 5)
                        detSpeed = 5;
                    isMicroVol = false;
                    if (coefficient < 20)
                        coefficient = 20;
                    if (delaytimeAfterMove < 500)
                        delaytimeAfterMove = 500;
                }
                else
                {
                    if (detSpeed <= 0)
                        detSpeed = 1;
                    else if (detSpeed > 20)
                        detSpeed = 20;
                }
                isSuccess = CheckLimits(hXTips, coefficient) == 0;
                if (!isSuccess)
                    return -1;
                // A single shared command needs both a continuous run and equal maxPos values. Its
                // timeout and target then come from the first tip's startPos and maxPos.
                if (IsContinuous(hXTips, out var axisId, out var lockedId) && maxPos.Min() == maxPos.Max())
                {
                    int timeout = (int)(Math.Abs(maxPos[0] - startPos[0]) / detSpeed * 1000);
                    if (axisId == lockedId)
                        cmdBuilder.Append(string.Format("MR {0} RA {1} NV {2} RV {3} WAKEUP {0} RELMOVEA {0} {4} {5} {6} PG 0 RA 1000000 WAKEUP {0} {7} {0};",
                            axisId, (int)(maxPos[0] * 1000), (int)(detSpeed * 1000), delaytimeAfterMove, axisId, timeout, isMicroVol ? 1 : 0, axisId));
                    else
                        cmdBuilder.Append(string.Format("MR {0}_{1} RA {2} NV {3} RV {4} WAKEUP {0}_{1} RELMOVEA {0}_{1} {5}_{6} {7} {8} PG 0 RA 1000000 WAKEUP {0}_{1} {9}_{10} {0}_{1};",
                            axisId, lockedId, (int)(maxPos[0] * 1000), (int)(detSpeed * 1000), delaytimeAfterMove, axisId, lockedId, timeout, isMicroVol ? 1 : 0, axisId, lockedId));
                }
                else if (maxPos.Min() == maxPos.Max())
                {
                    // In the shared non-continuous case, the timeout again uses the first tip's
                    // startPos and maxPos for all tips.
                    int timeout = (int)(Math.Abs(maxPos[0] - startPos[0]) / detSpeed * 1000);
                    // Only enabled pure-axis tips, whose TipId equals LockedAxisId, are named
                    // here. Enabled tips locked to another axis are left out of this command.
                    int[] pureAxisIds = hXTips.FindAll(c => c.Enable && c.TipId == c.LockedAxisId).Select(c => c.TipId).ToArray();
                    int[] axisIds = pureAxisIds.Select(c => c).ToArray();
                    cmdBuilder.Append(string.Format("MR {0} RA {1} NV {2} RV {3} WAKEUP {0} RELMOVEA {0} {4} {5} {6} PG 0 RA 1000000 WAKEUP {0} {7};",
                        string.Join(",", axisIds), (int)(maxPos[0] * 1000), (int)(detSpeed * 1000), delaytimeAfterMove, string.Join(",", pureAxisIds), timeout, isMicroVol ? 1 : 0, string.Join(",", axisIds)));
                }
                else
                {
                    // Each enabled tip gets its own segment with its own timeout. Segments are
                    // separated by "|" except after the last enabled tip, and the batch ends with a
                    // #GATHER# marker.
                    int timeout = 10000;
                    int lastIdx = hXTips.FindLastIndex(c => c.Enable);
                    for (int i = 0; i < hXTips.Count; i++)
                    {
                        hXTip = hXTips[i];
                        if (!hXTip.Enable)
                            continue;
                        // Here each tip's timeout uses its own start and maximum positions.
                        // startPos and maxPos must therefore have an entry at every enabled tip's
                        // index.
                        timeout = (int)(Math.Abs(maxPos[i] - startPos[i]) / detSpeed * 1000);
                        cmdBuilder.Append(string.Format("MR {0} RA {1} NV {2} RV {3} WAKEUP {0} RELMOVEA {0} {4} {6} {7} PG 0 RA 1000000 WAKEUP {0} {4}{5}",
                            hXTip.TipId, (int)(maxPos[i] * 1000), (int)(detSpeed * 1000), delaytimeAfterMove, hXTip.TipId, i < lastIdx ? "|" : "", timeout, isMicroVol ? 1 : 0));
                    }
                    // In this batch, the GATHER marker carries _mainCommNumber rather than a list
                    // of tip ids.
                    cmdBuilder.Append(string.Format("#GATHER {0}#", _mainCommNumber));
                }
                isSuccess = SendString(cmdBuilder.ToString());
            

                // There is the same fixed 100 ms pause as in the single-tip overload before the
                // states are read.
                Thread.Sleep(100);
                // When the read succeeds, alarmCode is replaced by the device values, each cast to
                // AlarmCodeType.
                if (GetLiquidStates(hXTips, out var alarms) == 0)
                {
                    alarmCode = alarms.Select(c => (AlarmCodeType)c).ToArray();
                }

                // Success needs every entry to equal 1. If the read failed, alarmCode still holds
                // its zero-filled defaults, so the call returns -1 even when the send succeeded.
                isSuccess &= alarmCode.ToList().TrueForAll(c => (int)c == 1);
                // The Z position is read for the whole list after every attempt that passed the
                // position check.
                GetZPosition(hXTips);
            }
            return isSuccess ? 0 : -1;
        }
    }

}
