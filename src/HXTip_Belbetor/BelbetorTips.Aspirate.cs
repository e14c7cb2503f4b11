/*
 * Builds and sends text aspiration commands for a set of pipetting channels, and caches
 * per-channel aspiration speed and liquid-check settings that those commands later read. The list
 * overloads choose one of three command shapes: a contiguous channel range with one volume, an
 * explicit channel list with one volume, or per-channel volumes. After sending, they add each
 * requested volume to the tip's theoretical volume position. SetVelocity and SetAspirateCheckParam
 * fill in AspirateParam.MaxSpeed, AspirateCheckMode and IsCheckAspirate, which the aspirate
 * commands then read.
 */
using DriverLibrary;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace DriverManager.HXTip_Belbetor
{
    /// <summary>
    /// 通用型吸头控制器
    /// </summary>
    public partial class BelbetorTips : TipsBase
    {
        /// <summary>
        /// Composes one command string for every tip in the list and sends it with SendString. It
        /// returns 0 when the send succeeds and -1 otherwise. The check flag, the speed (in the
        /// shared-volume branches) and the check mode all come from the first tip in the list.
        /// </summary>
        public override int Aspirate(out AlarmCodeType[] alarmCode, List<HXTip> hXTips,float[] volumes, bool isAir = false, bool aspirateChk = false)
        {
            // The alarm array has one slot per tip. Its entries are filled only on the failed-send
            // path, so after a success they keep their default value.
            alarmCode = hXTips == null ? new AlarmCodeType[] {} : new AlarmCodeType[hXTips.Count];
            StringBuilder sBuilder = new StringBuilder();
            HXTip firtstHXTip = hXTips[0];
            // Min and Max run over the whole volumes array, including entries for disabled tips. A
            // single differing value sends execution to the per-channel branch.
            if (IsContinuous(hXTips, out var minChannelNO, out var maxChannelNO) && Enumerable.Min(volumes) == Enumerable.Max(volumes))
            {
                // In SetAspirateCheckParam the mode bits are block = 1, foam = 2 and empty = 4.
                // For air, masking with 3 keeps block and foam and drops the empty check; for
                // example, mode 7 becomes 3. The value is 0 unless both aspirateChk and the first
                // tip's IsCheckAspirate are set.
                int cmdAprtChk = ((aspirateChk && firtstHXTip.IsCheckAspirate) ?
                        (isAir ?
                            firtstHXTip.AspirateCheckMode & 3:
                            firtstHXTip.AspirateCheckMode) :
                        0);
                // A single channel is written as "[n]" and a range as "[min-max]". The volume is
                // multiplied by 100 and truncated, so 12.345 becomes 1234. The speed is cast first
                // and then divided by 50, so a MaxSpeed of 500 gives 500 and 10.
                if (minChannelNO == maxChannelNO)
                    sBuilder.Append(string.Format("xh[{0}].aspp(ct0,lv,at{1})αxh[{2}].x(pm,pp{3},{4},{5},spd)#", minChannelNO, cmdAprtChk, minChannelNO, (int)(volumes[0] * 100), (int)firtstHXTip.AspirateParam.MaxSpeed, (int)firtstHXTip.AspirateParam.MaxSpeed / 50));
                else
                    sBuilder.Append(string.Format("xh[{0}-{1}].aspp(ct0,lv,at{2})αxh[{3}-{4}].x(pm,pp{5},{6},{7},spd)#", minChannelNO, maxChannelNO, cmdAprtChk, minChannelNO, maxChannelNO, (int)(volumes[0] * 100), (int)firtstHXTip.AspirateParam.MaxSpeed,(int)firtstHXTip.AspirateParam.MaxSpeed/50));
            }
            else if (Enumerable.Min(volumes) == Enumerable.Max(volumes))
            {
                int cmdAprtChk = ((aspirateChk && firtstHXTip.IsCheckAspirate) ?
                        (isAir ?
                            firtstHXTip.AspirateCheckMode & 3 :
                            firtstHXTip.AspirateCheckMode) :
                        0);
                // When the channels are not contiguous, only enabled tips are listed, joined by
                // commas, for example "1,3,4".
                var channelNOs = hXTips.FindAll(t => t.Enable).Select(t => t.TipId).ToArray();
                sBuilder.Append(string.Format("xh[{0}].aspp(ct0,lv,at{1})αxh[{2}].x(pm,pp{3},{4},{5},spd)#", string.Join(",", channelNOs), cmdAprtChk, string.Join(",", channelNOs), (int)(volumes[0] * 100), (int)firtstHXTip.AspirateParam.MaxSpeed, (int)firtstHXTip.AspirateParam.MaxSpeed / 50));
            }
            else
            {
                int cmdAprtChk = ((aspirateChk && firtstHXTip.IsCheckAspirate) ?
                        (isAir ?
                            firtstHXTip.AspirateCheckMode & 3 :
                            firtstHXTip.AspirateCheckMode) :
                        0);
                var channelNOs = hXTips.FindAll(t => t.Enable).Select(t => t.TipId).ToArray();
                // When the volumes differ, one check-setup command covers all enabled tips. A
                // movement command for each tip follows, and a closing command ends the string.
                sBuilder.Append(string.Format("xh[{0}].aspp(ct0,lv,at{1})α", string.Join(",", channelNOs), cmdAprtChk));
                // The index of the last enabled tip decides whether a tip's command gets the
                // separator or the closing command.
                int lastIdx = hXTips.FindLastIndex(t => t.Enable);
                for (int i = 0; i < hXTips.Count; i++)
                {
                    HXTip hXTip = hXTips[i];

                    // 通道未启用，则无需进行该通道操作
                    if (!hXTip.Enable)
                        continue;

                    // volumes[i] is matched to tips by their position in hXTips, so the array must
                    // follow the list's order and length. Each tip uses its own MaxSpeed here.
                    sBuilder.Append(string.Format("xh[{0}].x(pm,pp{2},{3},{4},spd){1}", hXTip.TipId, i < lastIdx ? "β" : "", (int)(volumes[i] * 100), (int)hXTip.AspirateParam.MaxSpeed,(int)hXTip.AspirateParam.MaxSpeed/50));
                    if (i < lastIdx)
                        sBuilder.Append('|');
                    else
                        sBuilder.Append("αxh[" + string.Join(",", hXTips.FindAll(t => t.Enable).Select(t => t.TipId)) + "].aspe()#");
                }
            }
            bool succNsd = SendString(sBuilder.ToString());
            if (succNsd)
            {
                for (int i = 0; i < hXTips.Count; i++)
                {
                    HXTip hXTip = hXTips[i];
                    // Every tip in the list gets its volume added, including disabled ones that
                    // received no command.
                    hXTip.TipState.VolumePosTheoretical += volumes[i];
                }
            }
            else
            {
                {
                    // After a failed send, alarm codes are read and volumes are still added only
                    // when GetTipRunStatus returns 0. Otherwise the alarm entries stay at their
                    // defaults and no volumes are added.
                    if (GetTipRunStatus(hXTips) == 0)
                    {
                        for (int i = 0; i < hXTips.Count; i++)
                        {
                            HXTip hXTip = hXTips[i];
                            alarmCode[i] = ParseAlarmCode(hXTip.TipState.State);
                            hXTip.TipState.VolumePosTheoretical += volumes[i];
                        }
                    }
                }
            }

            return succNsd ? 0 : -1;
        }
        /// <summary>
        /// Follow-up variant. The string is built the same way, except that its last numeric field
        /// carries the truncated sectionalArea instead of MaxSpeed / 50. After sending, it reads
        /// the Z position.
        /// </summary>
        public override int Aspirate(out AlarmCodeType[] alarmCode, List<HXTip> hXTips, float[] volumes, bool isFollowup , float followupSpeed , float followupDistance , float sectionalArea, bool isAir = false, bool aspirateChk = false)
        {
            alarmCode = hXTips == null ? new AlarmCodeType[] { } : new AlarmCodeType[hXTips.Count];
            if (isFollowup)
            {
                StringBuilder sBuilder = new StringBuilder();
                HXTip firtstHXTip = hXTips[0];
                if (IsContinuous(hXTips, out var minChannelNO, out var maxChannelNO) && Enumerable.Min(volumes) == Enumerable.Max(volumes))
                {
                    int cmdAprtChk = ((aspirateChk && firtstHXTip.IsCheckAspirate) ?
                            (isAir ?
                                firtstHXTip.AspirateCheckMode & 3 :
                                firtstHXTip.AspirateCheckMode) :
                            0);
                    if (minChannelNO == maxChannelNO)
                        sBuilder.Append(string.Format("xh[{0}].aspp(ct0,lv,at{1})αxh[{2}].x(pm,pp{3},{4},{5},spd)#", minChannelNO, cmdAprtChk, minChannelNO, (int)(volumes[0] * 100), (int)firtstHXTip.AspirateParam.MaxSpeed, (int)sectionalArea));
                    else
                        sBuilder.Append(string.Format("xh[{0}-{1}].aspp(ct0,lv,at{2})αxh[{3}-{4}].x(pm,pp{5},{6},{7},spd)#", minChannelNO, maxChannelNO, cmdAprtChk, minChannelNO, maxChannelNO, (int)(volumes[0] * 100), (int)firtstHXTip.AspirateParam.MaxSpeed, (int)sectionalArea));
                }
                else if (Enumerable.Min(volumes) == Enumerable.Max(volumes))
                {
                    int cmdAprtChk = ((aspirateChk && firtstHXTip.IsCheckAspirate) ?
                            (isAir ?
                                firtstHXTip.AspirateCheckMode & 3 :
                                firtstHXTip.AspirateCheckMode) :
                            0);
                    var channelNOs = hXTips.FindAll(t => t.Enable).Select(t => t.TipId).ToArray();

                    sBuilder.Append(string.Format("xh[{0}].aspp(ct0,lv,at{1})αxh[{2}].x(pm,pp{3},{4},{5},spd)#", string.Join(",", channelNOs), cmdAprtChk, string.Join(",", channelNOs), (int)(volumes[0] * 100), (int)firtstHXTip.AspirateParam.MaxSpeed, (int)sectionalArea));
                }
                else
                {
                    int cmdAprtChk = ((aspirateChk && firtstHXTip.IsCheckAspirate) ?
                            (isAir ?
                                firtstHXTip.AspirateCheckMode & 3 :
                                firtstHXTip.AspirateCheckMode) :
                            0);
                    var channelNOs = hXTips.FindAll(t => t.Enable).Select(t => t.TipId).ToArray();
                    sBuilder.Append(string.Format("xh[{0}].aspp(ct0,lv,at{1})α", string.Join(",", channelNOs), cmdAprtChk));
                    int lastIdx = hXTips.FindLastIndex(t => t.Enable);
                    for (int i = 0; i < hXTips.Count; i++)
                    {
                        HXTip hXTip = hXTips[i];

                        // 通道未启用，则无需进行该通道操作
                        if (!hXTip.Enable)
                            continue;

                        sBuilder.Append(string.Format("xh[{0}].x(pm,pp{2},{3},{4},spd){1}", hXTip.TipId, i < lastIdx ? "β" : "", (int)(volumes[i] * 100), (int)hXTip.AspirateParam.MaxSpeed, (int)sectionalArea));
                        if (i < lastIdx)
                            sBuilder.Append('|');
                        else
                        {
                            var aspirateIds = hXTips.FindAll(t => t.Enable).Select(t => t.TipId);
                            sBuilder.Append("αxh[" + string.Join(",", aspirateIds) + "].aspe()#");
                        }
                    }
                }
                bool succNsd = SendString(sBuilder.ToString());
                if (succNsd)
                {
                    for (int i = 0; i < hXTips.Count; i++)
                    {
                        HXTip hXTip = hXTips[i];
                        hXTip.TipState.VolumePosTheoretical += volumes[i];
                    }
                }
                else
                {
                    {
                        if (GetTipRunStatus(hXTips) == 0)
                        {
                            for (int i = 0; i < hXTips.Count; i++)
                            {
                                HXTip hXTip = hXTips[i];
                                alarmCode[i] = ParseAlarmCode(hXTip.TipState.State);
                                hXTip.TipState.VolumePosTheoretical += volumes[i];
                            }
                        }
                    }
                }
                Thread.Sleep(100);//为确保Z轴速度能相应变慢
                // The Z position is read after the pause on both the success and the failure path.
                GetZPosition(hXTips);
                return succNsd ? 0 : -1;
            }
            else
            {
                // Without follow-up, the call is delegated to the plain list overload, and only
                // the volumes and the two flags are passed on.
                return Aspirate(out alarmCode, hXTips, volumes, isAir, aspirateChk);
            }
        }
        /// <summary>
        /// Delegates to the single-tip overload that takes only the volume and the two flags.
        /// </summary>
        public override int Aspirate(out AlarmCodeType alarmCode, HXTip hXTip, float volume, float speed, float accel, float decel, bool isAir = false, bool aspirateChk = false)
        {
            return Aspirate(out alarmCode, hXTip, volume, isAir, aspirateChk);
        }
        /// <summary>
        /// Updates only cached parameters and sends nothing to the device. Aspirate and dispense
        /// get the same MaxSpeed and Acc. Decel is not stored, and the result is always 0. Aspirate
        /// reads MaxSpeed when it builds its speed fields.
        /// </summary>
        public override int SetVelocity(HXTip hXTip, float speed, float accel, float decel)
        {
            int sccd = 0;
            hXTip.AspirateParam.MaxSpeed = speed; //设置最大速度
            hXTip.AspirateParam.Acc = accel; //设置加速度
            hXTip.DispenseParam.MaxSpeed = speed; //设置最大速度
            hXTip.DispenseParam.Acc = accel; //设置加速度
            sccd = 0;

            return sccd;
        }
        public override int SetAspirateCheckParam(HXTip hXTip, bool isCheckEmpty, bool isCheckBlock, bool isCheckFoam, float emptyThreshhold, float blockThreshhold, float foamThreshhold)
        {
            // When there is no connection, it returns -1 and changes no cached value.
            if (!_connected)
                return -1;

            hXTip.IsCheckAspirate = isCheckEmpty || isCheckBlock || isCheckFoam;
            // With every check off, it returns 0 before the mode or thresholds are touched.
            // Aspirate then sends a check value of 0, because IsCheckAspirate is false.
            if (!hXTip.IsCheckAspirate)
                return 0;

            bool rltAction = true;
            int i = 0;
            // A disabled check gets threshold 0. An enabled check whose value falls outside its
            // range (0–100 for empty and block, 0–1000 for foam) falls back to the class field
            // named on that line.
            if (!isCheckEmpty)
            {
                emptyThreshhold = 0;
            }
            else if (emptyThreshhold < 0 || emptyThreshhold > 100)
            {
                emptyThreshhold = PXQ51HXLEv;
            }
            if (!isCheckBlock)
            {
                blockThreshhold = 0;
            }
            else if (blockThreshhold < 0 || blockThreshhold > 100)
            {
                blockThreshhold = O1g5mT2KIO;
            }
            if (!isCheckFoam)
            {
                foamThreshhold = 0;
            }
            else if (foamThreshhold < 0 || foamThreshhold > 1000)
            {
                foamThreshhold = WXv5axRC6T;
            }

            // Packs the enabled checks into a bit mask. For example, empty plus foam gives 4 + 2 =
            // 6, the value Aspirate reads as AspirateCheckMode.
            if (isCheckBlock)
                i += 1;
            if (isCheckFoam)
                i += 2;
            if (isCheckEmpty)
                i += 4;

            int modeSccd, emptySccd, blockSccd, foamSccd;
            // A setting is sent only when it differs from the cached value, and the cache is
            // updated only when SendSetStr returns 0. A repeated call with unchanged values
            // therefore sends nothing.
            if (hXTip.AspirateCheckMode != i)
            {
                string strCode = hXTip.TipId.ToString();
                modeSccd = SendSetStr(strCode, 8192, 60, i);
                if (modeSccd == 0)
                    hXTip.AspirateCheckMode = i;
                else
                    rltAction = false;
            }

            if (hXTip.AspirateParam.EmptyThreshhold != emptyThreshhold)
            {
                string strCode = hXTip.TipId.ToString();
                emptySccd = SendSetStr(strCode, 8192, 72, emptyThreshhold);
                if (emptySccd == 0)
                    hXTip.AspirateParam.EmptyThreshhold = emptyThreshhold;
                else
                    rltAction = false;
            }

            if (hXTip.AspirateParam.BlockThreshhold != blockThreshhold)
            {
                string strCode = hXTip.TipId.ToString();
                blockSccd = SendSetStr(strCode, 8192, 70, blockThreshhold);
                if (blockSccd == 0)
                    hXTip.AspirateParam.BlockThreshhold = blockThreshhold;
                else
                    rltAction = false;
            }

            if (hXTip.AspirateParam.FoamThreshhold != foamThreshhold)
            {
                string strCode = hXTip.TipId.ToString();
                foamSccd = SendSetStr(strCode, 8192, 71, foamThreshhold);
                if (foamSccd == 0)
                    hXTip.AspirateParam.FoamThreshhold = foamThreshhold;
                else
                    rltAction = false;
            }

            // A failure in any one setting makes the result -1, but the remaining settings are
            // still sent.
            return rltAction ? 0 : -1;
        }
    }
}
