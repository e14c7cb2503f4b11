/*
 * Builds text commands (DIAN_YE, DIAN_YEII, GET_XYM_SENSOR) for the pipette tips and hands them to
 * SendString or to the sensor helpers GetTipVolume and GetMultTipsVolume. Most entry points return
 * -1 at once when _connected is false. Volumes are sent multiplied by 100 and truncated to int.
 * After a dispense, each tip's TipState.VolumePosTheoretical is adjusted to track the expected
 * liquid. GetTipRunStatus is then used to turn TipState.State into an AlarmCodeType through
 * ParseAlarmCode.
 */
using DriverLibrary;
using log4net;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace DriverManager.HXTip_Belbetor
{
    public partial class BelbetorTips : TipsBase
    {
        /// <summary>
        /// Its only member is cast to int and passed to the sensor helpers as the device type,
        /// which gives the value 0.
        /// </summary>
        private enum DeviceType { DISPENSING_PIPETTE }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int SetDispenseCheckParam(HXTip hXTip, bool isCheckEmpty, bool isCheckBlock, float emptyThreshhold, float blockThreshhold)
        {
            int result;
            if (!_connected) return -1;

            // IsCheck becomes true when either check is requested. When both are false the method
            // returns 0 and leaves the stored thresholds unchanged.
            hXTip.DispenseParam.IsCheck = isCheckEmpty | isCheckBlock;
            if (!hXTip.DispenseParam.IsCheck)
            {
                return 0;
            }

            var sbCmd = new StringBuilder();
            string d1 = string.Empty;

            // A threshold for a check that is off is stored as 0, and an active one outside 0–800
            // falls back to gA55euyb65 (PSf5jCWjIe for block). For example, isCheckEmpty true with
            // 900 stores gA55euyb65, while isCheckBlock false stores 0 whatever value was passed.
            if (isCheckEmpty == false)
            {
                emptyThreshhold = 0f;
            }
            else if (emptyThreshhold < 0 || emptyThreshhold > 800)
            {
                emptyThreshhold = gA55euyb65;
            }

            if (isCheckBlock == false)
            {
                blockThreshhold = 0f;
            }
            else if (blockThreshhold < 0 || blockThreshhold > 800)
            {
                blockThreshhold = PSf5jCWjIe;
            }

            // The values are only written to hXTip.DispenseParam, and only when they differ from
            // the stored ones; nothing is sent to the device from this method.
            if (hXTip.DispenseParam.EmptyThreshhold != emptyThreshhold && d1.Length == 0)
            {
                hXTip.DispenseParam.EmptyThreshhold = emptyThreshhold;
            }
            if (hXTip.DispenseParam.BlockThreshhold != blockThreshhold && d1.Length == 0)
            {
                hXTip.DispenseParam.BlockThreshhold = blockThreshhold;
            }

            result = sbCmd.Length == 0 ? 0 : -1;
            return result;
        }

        /// <summary>
        /// 检测移液器枪头是否装配
        /// </summary>
        /// <param name="hXTip"></param>
        /// <param name="check">true为装配，false为未装配</param>
        /// <returns>0 成功，其他失败</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int CheckTipIsMounted(HXTip hXTip, out bool check)
        {
            // status is read only when the sensor was actually queried; a reading of exactly 1
            // means mounted.
            float status = 1;
            int result;
            if (!_connected)
            {
                // When disconnected, check is false and -1 is returned, so the return code must be
                // looked at before check.
                check = false;
                return -1;
            }
            int code;
            if (hXTip.IsCheckTip && hXTip.Enable)
            {
                var cmd = $"GET_XYM_SENSOR,{hXTip.TipId}";
                // Queries the sensor of this one tip. The helper's return code becomes the
                // method's result, and its out value becomes the raw status.
                code = GetTipVolume(cmd, 8192, (int)DeviceType.DISPENSING_PIPETTE, out status);
            }
            else
            {
                code = 0;//如果没有使能或者不需要检测，则直接返回正常
            }
            // Tips that are disabled or not set to be checked are reported as mounted. For the
            // others, only a status of exactly 1 counts as mounted.
            check = (hXTip.IsCheckTip == false || hXTip.Enable == false) ? true : (status == 1);
            result = code;
            return result;
        }

        /// <summary>
        /// 检测移液器枪头是否装配
        /// </summary>
        /// <param name="hXTips"></param>
        /// <param name="check">true为装配，false为未装配</param>
        /// <returns>0 成功，其他失败</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int CheckTipIsMounted(List<HXTip> hXTips, out bool[] check)
        {
            var resutlt = 0;

            // check has one entry per input tip, in the same order as hXTips.
            check = new bool[hXTips.Count];
            // When IsContinuous succeeds, one query covers minTipId to maxTipId. It is sent as a
            // single id when both are equal (GET_XYM_SENSOR,3) or as a range (GET_XYM_SENSOR,1-8),
            // and one status value per tip is expected back in list order.
            if (IsContinuous(hXTips, out var minTipId, out var maxTipId))
            {
                float[] status = new float[hXTips.Count];
                if (minTipId == maxTipId)
                {
                    resutlt = GetMultTipsVolume($"GET_XYM_SENSOR,{minTipId}", 3 * 1024, (int)DeviceType.DISPENSING_PIPETTE, hXTips.Count, out status);
                }
                else
                {
                    resutlt = GetMultTipsVolume($"GET_XYM_SENSOR,{minTipId}-{maxTipId}", 3 * 1024, (int)DeviceType.DISPENSING_PIPETTE, hXTips.Count, out status);
                }

                // Each status value of exactly 1 maps to true at the same position.
                check = status.ToList().Select(i => i == 1).ToArray();
            }
            else
            {
                // Otherwise only enabled tips that need checking are queried, as a comma list.
                // With tips 1–4 and tip 2 disabled the command is GET_XYM_SENSOR,1,3,4, and
                // status[1] then belongs to tip 3.
                var ids = hXTips.FindAll(x => x.IsCheckTip && x.Enable).Select(i => i.TipId).ToList();

                float[] status = new float[ids.Count];

                resutlt = GetMultTipsVolume($"GET_XYM_SENSOR,{string.Join(",", ids)}", 3 * 1024, (int)DeviceType.DISPENSING_PIPETTE, ids.Count, out status);

                for (var i = 0; i < hXTips.Count; i++)
                {
                    if (hXTips[i].IsCheckTip && hXTips[i].Enable)
                    {
                        // FindIndex maps the tip back to its slot in the queried id list, so
                        // status must come back in the order of ids.
                        var index = ids.FindIndex(x => x == hXTips[i].TipId);
                        check[i] = status[index] == 1;
                    }
                    else
                    {
                        // Tips that were not queried count as mounted, matching the single-tip
                        // overload.
                        check[i] = true;
                    }
                }
            }
            return resutlt;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int Dispense(out AlarmCodeType alarmCode, HXTip hXTip, float volume, float suckbackVolume = 0, bool isSOPAReset = false)
        {
            int result;
            if (!_connected)
            {
                alarmCode = AlarmCodeType.ExternalError;
                return -1;
            }
            alarmCode = AlarmCodeType.None;
            // 移动液
            bool sent;
            if (hXTip.Enable)
            {
                // Volume 12.345 is sent as 1234. The last two fields are MaxSpeed and half of it
                // using integer division, so MaxSpeed 301 sends 301,150.
                var cmd = $"DIAN_YE,{hXTip.TipId},{(int)(volume * 100)},{(int)(suckbackVolume * 100)},{(int)hXTip.AspirateParam.MaxSpeed},{(int)hXTip.AspirateParam.MaxSpeed / 2}";

                sent = SendString(cmd);
            }
            else
            {
                // A disabled tip sends nothing but is treated as sent, so its theoretical volume
                // still changes below.
                sent = true;
            }

            if (sent)
            {
                // The expected volume drops by the dispensed amount less the suck-back: volume 50
                // with suckback 5 lowers VolumePosTheoretical by 45.
                hXTip.TipState.VolumePosTheoretical += (suckbackVolume - volume);
            }

            // The alarm is taken from TipState.State only when GetTipRunStatus returns 0;
            // otherwise it stays None. The return value reflects only whether the command was
            // sent.
            if (GetTipRunStatus(hXTip) == 0)
            {
                alarmCode = ParseAlarmCode(hXTip.TipState.State);
            }

            result = sent ? 0 : -1;
            return result;
        }

        /// <summary>
        /// 移动液
        /// </summary>
        /// <param name="volume">目标体积</param>
        /// <param name="isFollowup">设置是否由运动设备控制液面跟踪</param>
        /// <param name="followupSpeed">跟踪速度</param>
        /// <param name="followupDistance">跟踪距离</param>
        /// <param name="sectionalArea">sectionalArea</param>
        /// <param name="isSOPAReset">是否重置SOPA</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int Dispense(out AlarmCodeType alarmCode, HXTip hXTip, float volume, bool isFollowup,
            float followupSpeed, float followupDistance, float sectionalArea, float suckbackVolume = 0, bool isSOPAReset = false)
        {
            if (!_connected)
            {
                alarmCode = AlarmCodeType.ExternalError;
                return -1;
            }
            alarmCode = AlarmCodeType.None;

            // Without liquid-level following, the call goes to the plain overload with isSOPAReset
            // passed as false.
            if (isFollowup == false)
            {
                return Dispense(out alarmCode, hXTip, volume, suckbackVolume, false);
            }

            bool sent;
            if (hXTip.Enable)
            {
                // DIAN_YEII carries the tip id, volume×100, MaxSpeed and the sectional area
                // truncated to int.
                var cmd = $"DIAN_YEII,{hXTip.TipId},{(int)(volume * 100)},{(int)hXTip.AspirateParam.MaxSpeed},{(int)sectionalArea}";

                sent = SendString(cmd);
            }
            else
            {
                sent = true;
            }

            if (sent)
            {
                // Here the full volume is subtracted, with no suck-back term.
                hXTip.TipState.VolumePosTheoretical -= volume;
            }

            if (GetTipRunStatus(hXTip) == 0)
            {
                alarmCode = ParseAlarmCode(hXTip.TipState.State);
            }

            return sent ? 0 : -1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int Dispense(out AlarmCodeType[] alarmCode, List<HXTip> hXTips, float[] volumes, float[] suckbackVolumes = null, bool isSOPAReset = false)
        {
            // One alarm slot per tip; an entry stays None unless the send fails and the run status
            // can be read.
            alarmCode = hXTips == null ? new AlarmCodeType[0] : new AlarmCodeType[hXTips.Count];

            var sbCmd = new StringBuilder();
            // Speeds for the combined commands come from the first tip.
            var hxTip = hXTips[0];

            // 当所有枪头体积和空吸风量都相同时 DIAN_YE,IDs,volumes,suckbackVolume,suckSpeed, suppleySpeed
            // 多个1-5的DIAN_YE拼接可连写成[DIAN_YE,1-5,volumes,suckbackVolume,suckSpeed, suppleySpeed]
            // 枪头体积和空吸风量有一个不相同时使用单条的DIAN_YE
            if (IsContinuous(hXTips, out int minTipId, out int maxTipId)
                && volumes.Min() == volumes.Max()
                && (suckbackVolumes == null || suckbackVolumes.Length != hXTips.Count || suckbackVolumes.Min() == suckbackVolumes.Max()))
            {
                // Reached when IsContinuous succeeds and all volumes are equal, along with any
                // usable suckback values. Suckback counts only when its array length matches
                // hXTips; otherwise 0 is sent. For example, tips 1–8, volume 20 and MaxSpeed 300
                // give DIAN_YE,1-8,2000,0, 300, 150.
                if (minTipId == maxTipId)
                {
                    sbCmd.Append($"DIAN_YE,{minTipId},{(int)(volumes[0] * 100)},{(suckbackVolumes == null || suckbackVolumes.Length != hXTips.Count ? 0 : (int)(suckbackVolumes[0] * 100))}, {(int)hxTip.AspirateParam.MaxSpeed}, {(int)hxTip.AspirateParam.MaxSpeed / 2}");
                }
                else
                {
                    sbCmd.Append($"DIAN_YE,{minTipId}-{maxTipId},{(int)(volumes[0] * 100)},{(suckbackVolumes == null || suckbackVolumes.Length != hXTips.Count ? 0 : (int)(suckbackVolumes[0] * 100))}, {(int)hxTip.AspirateParam.MaxSpeed}, {(int)hxTip.AspirateParam.MaxSpeed / 2}");
                }
            }
            else if (volumes.Min() == volumes.Max()
                && (suckbackVolumes == null || suckbackVolumes.Length != hXTips.Count || suckbackVolumes.Min() == suckbackVolumes.Max()))
            {
                // Same volumes but not a continuous set: enabled tip ids are listed
                // comma-separated, as in DIAN_YE,1,3,4,2000,0, 300, 150.
                var selectIds = hXTips.FindAll(x => x.Enable).Select(x => x.TipId).ToArray();

                sbCmd.Append($"DIAN_YE,{string.Join(",", selectIds)},{(int)(volumes[0] * 100)},{(suckbackVolumes == null || suckbackVolumes.Length != hXTips.Count ? 0 : (int)(suckbackVolumes[0] * 100))}, {(int)hxTip.AspirateParam.MaxSpeed}, {(int)hxTip.AspirateParam.MaxSpeed / 2}");
            }
            else
            {
                // Differing volumes: each enabled tip gets its own DIAN_YE, joined by '|', and the
                // disabled ids are appended after the last enabled tip. Tips 1–3 with tip 2
                // disabled give DIAN_YE,1,…|DIAN_YE,3,…,2.
                int lastIdx = hXTips.FindLastIndex(x => x.Enable);
                for (var i = 0; i < hXTips.Count; i++)
                {
                    // 硬件写死跳过没有使能的枪头；
                    hxTip = hXTips[i];
                    if (!hxTip.Enable)
                    {
                        continue;
                    }
                    // Each tip gets its own command joined by '|'.
                    sbCmd.Append($"DIAN_YE,{hxTip.TipId},{(int)(volumes[i] * 100)},{(suckbackVolumes == null || suckbackVolumes.Length != hXTips.Count ? 0 : (int)(suckbackVolumes[i] * 100))},{(int)hxTip.AspirateParam.MaxSpeed},{(int)hxTip.AspirateParam.MaxSpeed / 2}");
                    if (i < lastIdx)
                    {
                        sbCmd.Append('|');
                    }
                    else
                    {
                        sbCmd.Append($",{string.Join(",", hXTips.FindAll(x => x.Enable == false).Select(x => x.TipId))}");
                    }
                }
            }

            // result only says whether SendString accepted the whole command string.
            var result = SendString(sbCmd.ToString());

            if (result)
            {
                // On success every tip in the list, enabled or not, is lowered by its volume and
                // raised by its suckback when the array length matches. volumes must therefore be
                // indexed like hXTips.
                for (var i = 0; i < hXTips.Count; i++)
                {
                    hxTip = hXTips[i];
                    hxTip.TipState.VolumePosTheoretical -= volumes[i];

                    if (suckbackVolumes != null && suckbackVolumes.Length == hXTips.Count)
                    {
                        hxTip.TipState.VolumePosTheoretical += suckbackVolumes[i];
                    }
                }
            }
            else
            {
                // On failure, alarms are read only if GetTipRunStatus returns 0. In that case
                // volumes are subtracted with no suckback term.
                var status = GetTipRunStatus(hXTips);
                if (status == 0)
                {
                    for (var i = 0; i < hXTips.Count; i++)
                    {
                        hxTip = hXTips[i];
                        alarmCode[i] = ParseAlarmCode(hxTip.TipState.State);
                        hxTip.TipState.VolumePosTheoretical -= volumes[i];
                    }
                }
            }
            return result ? 0 : -1;
        }
    }
}
