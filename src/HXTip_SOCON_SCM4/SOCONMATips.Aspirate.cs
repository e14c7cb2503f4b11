/*
 * Drives aspiration on SOCON-connected tips and turns the device's text replies into alarm codes.
 * Each Aspirate overload follows the same steps. It sends the aspirate command through
 * soconDevice, then waits with WaitActionDone, using a timeout scaled from the volume. It adds the
 * volume to the tip's theoretical volume position and calls GetPosition. The combined reply text
 * is passed to HandlerErrorCode, and any non-empty reply counts as failure. IsRunning is held true
 * from the send to the end of the call.
 */
using DriverLibrary;
using SOCON.API;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;//加入命名空间

namespace DriverManager.HXTip_SOCON_SCM4
{
    /// <summary>
    /// 单枪通道针阀驱动类
    /// </summary>
    public partial class SOCONMATips : TipsBase
    {
        /// <summary>
        /// Keeps only the text after the first ':' and before the first ','. For example,
        /// "E:abc,def" gives start 1→2 and end 5→4, so Substring(2,3) yields "abc". That text is
        /// hashed with FNV1a_32 and matched against fixed values.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]//编译器不优化，不内联。
        private AlarmCodeType HandlerErrorCode(string msg)
        {
            int start = 0, end = 0;
            string msgErr = string.Empty;
            uint hashStr;
            AlarmCodeType alarmCode = AlarmCodeType.AlarmCode_NoErr;

            start = msg.IndexOf(':');
            end = msg.IndexOf(',');//如果末端是标识字符串，则仅处理到逗号前的数据
            // If neither separator is present, the whole message is used unchanged. If only ':' is
            // present, end becomes msg.Length - 1, so the rest of the string is kept.
            if ((start != -1) || (end != -1))
            {
                start = (start == -1) ? 0 : start + 1;//起始处理字符位置
                end = (end == -1) ? msg.Length - 1 : end - 1;//终止字符位置
                msg = msg.Substring(start, end - start + 1);
            }
            msgErr = msg;

            // Trimming can leave nothing, for example "E:,x", which is reported as no error.
            if (msgErr.Length == 0)//无错误
            {
                return AlarmCodeType.AlarmCode_NoErr;
            }

            hashStr = msgErr.FNV1a_32();

            switch (hashStr)
            {
                case 228918541u:
                    alarmCode = AlarmCodeType.AlarmCode_TimeOut;
                    break;
                case 260257205u:
                    alarmCode = AlarmCodeType.AlarmCode_XPoto;
                    break;
                case 1203618465u:
                    alarmCode = AlarmCodeType.AlarmCode_YTerminal;
                    break;
                case 3348156028u:
                    alarmCode = AlarmCodeType.AlarmCode_NoLiquid;
                    break;
                case 3646331167u:
                    alarmCode = AlarmCodeType.AlarmCode_SampleOut;
                    break;
                case 3692394677u:
                    alarmCode = AlarmCodeType.AlarmCode_SampleOut;
                    break;
                // Any non-empty text whose hash is not listed maps to AlarmCode_NotHome, so
                // unrecognised replies still raise an alarm.
                default:
                    alarmCode = AlarmCodeType.AlarmCode_NotHome;
                    break;
            }

            return alarmCode;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]//编译器不优化，不内联。
        public override int Aspirate(out AlarmCodeType alarmCode, HXTip hXTip, float volume, bool isAir = false,bool aspirateChk=false)
        {
            
            alarmCode = AlarmCodeType.AlarmCode_NoErr;
            int timeOut = 0;
            // Returns -1 when not connected and 0 for a disabled tip. Both returns come before
            // IsRunning is set, so the flag is untouched.
            if (!_connected)
                return -1;
            if (!hXTip.Enable)
                return 0;
            IsRunning = true;
                string feedback = string.Empty;
                    // Air moves never pass the liquid-check flag. Liquid moves check only when the
                    // caller asks and the tip has IsCheckAspirate set.
                    if (isAir)//吸空气
                    {
                        feedback = soconDevice?.Aspirate(hXTip.TipId, volume, (int)hXTip.AspirateParam.MaxSpeed, (int)hXTip.AspirateParam.StartSpeed, (int)hXTip.AspirateParam.Acc);
                    }
                    else//吸液体
                    {
                        feedback = soconDevice?.Aspirate(hXTip.TipId, volume, (int)hXTip.AspirateParam.MaxSpeed, (int)hXTip.AspirateParam.StartSpeed, (int)hXTip.AspirateParam.Acc, (aspirateChk && hXTip.IsCheckAspirate));
                }


                // The timeout is volume / MaxSpeed × 20000, with a minimum of 10000. For example,
                // volume 100 at MaxSpeed 50 gives 40000, while volume 10 at MaxSpeed 50 gives
                // 4000, which is raised to 10000.
                timeOut = Math.Max((int)(volume / hXTip.AspirateParam.MaxSpeed*10*2000), 10000);

            // The wait reply is appended to the command reply, so an error from either step
            // reaches HandlerErrorCode. Only the first ':'…',' segment of the joined text is
            // decoded.
            feedback += soconDevice?.WaitActionDone(hXTip.TipId, timeOut);
                // The theoretical position is increased by the full volume even when the reply
                // reports an error.
                hXTip.TipState.VolumePosTheoretical = hXTip.TipState.VolumePosTheoretical + volume;

            if (feedback.Length > 0)
            {
                alarmCode = HandlerErrorCode(feedback);
            }

            GetPosition(hXTip);
            IsRunning = false;
            LogHelper.Error(feedback);
            // Any reply text at all, from either the command or the wait, makes the result -1.
            return string.IsNullOrEmpty(feedback)?0:-1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]//编译器不优化，不内联。
        public override int Aspirate(out AlarmCodeType[] alarmCode, List<HXTip> hXTips, float[] volumes, bool isAir = false, bool aspirateChk = false)
        {
            // A null list yields an empty alarm array. Otherwise there is one entry per tip, in
            // list order.
            alarmCode = hXTips == null ? new AlarmCodeType[0] : new AlarmCodeType[hXTips.Count];
            if (!_connected)
                return -1;
            IsRunning = true;
            string feedback = string.Empty;
            // All tips are commanded first, so they can move together. They are waited on one by
            // one only after every command has been sent.
            for (int i = 0; i < hXTips.Count; i++)
            {
                HXTip hXTip = hXTips[i];
                if (isAir)//吸空气
                {
                    feedback += soconDevice?.Aspirate(hXTip.TipId, volumes[i], (int)hXTip.AspirateParam.MaxSpeed, (int)hXTip.AspirateParam.StartSpeed, (int)hXTip.AspirateParam.Acc);
                }
                else//吸液体
                {
                    feedback += soconDevice?.Aspirate(hXTip.TipId, volumes[i], (int)hXTip.AspirateParam.MaxSpeed, (int)hXTip.AspirateParam.StartSpeed, (int)hXTip.AspirateParam.Acc, (aspirateChk && hXTip.IsCheckAspirate));
                }

            }

            // A single timeout covers all tips. It is computed from the largest volume and the
            // first tip's MaxSpeed.
            int timeOut = Math.Max((int)(volumes.Max() / hXTips[0].AspirateParam.MaxSpeed * 10 * 2000), 10000);
            for (int n = 0; n < hXTips.Count; n++)
            {
                HXTip hXTip = hXTips[n];
                string feedbackLoc = string.Empty;
                // feedbackLoc holds only this tip's wait reply, so each alarm entry reflects its
                // own wait. Command replies affect only the overall return value.
                feedback += feedbackLoc = soconDevice?.WaitActionDone(hXTip.TipId, timeOut);
                hXTip.TipState.VolumePosTheoretical = hXTip.TipState.VolumePosTheoretical + volumes[n];

                // Tips whose wait returns no text keep the array's default value.
                if (feedbackLoc.Length > 0) alarmCode[n] = HandlerErrorCode(feedbackLoc);

                GetPosition(hXTip);
            }

            IsRunning = false;
            LogHelper.Error(feedback);
            // This overload returns 1, not -1, when any command or wait reply is non-empty.
            return string.IsNullOrEmpty(feedback.ToString()) ? 0 : 1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]//编译器不优化，不内联。
        public override int Aspirate(out AlarmCodeType alarmCode, HXTip hXTip, float volume, float speed, float accel, float decel, bool isAir = false, bool aspirateChk = false)
        {

            alarmCode = AlarmCodeType.AlarmCode_NoErr;
            if (!_connected)
                return -1;
            IsRunning = true;
                string feedback = string.Empty;
                if (isAir)//吸空气
                {
                    // The caller's speed and accel replace AspirateParam.MaxSpeed and Acc for the
                    // move. StartSpeed still comes from the tip's parameters.
                    feedback = soconDevice?.Aspirate(hXTip.TipId, volume, (int)speed, (int)hXTip.AspirateParam.StartSpeed, (int)accel);
                }
                else//吸液体
                {
                    feedback = soconDevice?.Aspirate(hXTip.TipId, volume, (int)speed, (int)hXTip.AspirateParam.StartSpeed, (int)accel, (aspirateChk && hXTip.IsCheckAspirate));
                }

            // The timeout is still derived from AspirateParam.MaxSpeed, not from the passed speed.
            int timeOut = Math.Max((int)(volume / hXTip.AspirateParam.MaxSpeed * 10 * 2000), 10000);
            feedback += soconDevice?.WaitActionDone(hXTip.TipId, timeOut);

                hXTip.TipState.VolumePosTheoretical = hXTip.TipState.VolumePosTheoretical + volume;

            if (feedback.Length > 0)
            {
                alarmCode = HandlerErrorCode(feedback);
            }
        
            GetPosition(hXTip);
            IsRunning = false;
            LogHelper.Error(feedback);
            return string.IsNullOrEmpty(feedback) ? 0 : -1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]//编译器不优化，不内联。
        public override int Aspirate(out AlarmCodeType alarmCode, HXTip hXTip, float volume, bool isFollowup, float followupSpeed,
            float followupDistance, float sectionalArea, bool isAir = false, bool aspirateChk = false)
        {

            alarmCode = AlarmCodeType.AlarmCode_NoErr;
            if (!_connected)
                return -1;
            if (!hXTip.Enable)
                return 0;
            IsRunning = true;
                string feedback = string.Empty;
                    // The Z axis (unit digit of the tip id + 20) is passed to the device alongside the tip for level
                    // following, and both are waited on together. Liquid checking is applied only
                    // when the move is not air.
                    feedback = soconDevice?.Aspirate(hXTip.TipId, volume, (int)hXTip.AspirateParam.MaxSpeed, (int)hXTip.AspirateParam.StartSpeed, (int)hXTip.AspirateParam.Acc, hXTip.TipId.UnitDigit() + 20, isFollowup, (!isAir & aspirateChk && hXTip.IsCheckAspirate),
                    followupSpeed: followupSpeed, followupDistance: followupDistance);

                    // The wait covers both the tip and its Z axis, so the call returns only after
                    // both report done or the timeout is reached.
                    int timeOut = Math.Max((int)(volume / hXTip.AspirateParam.MaxSpeed * 10 * 2000), 10000);
                    feedback += soconDevice?.WaitActionDone(new List<int>() { hXTip.TipId, hXTip.TipId.UnitDigit() + 20 }, timeOut);

                    hXTip.TipState.VolumePosTheoretical = hXTip.TipState.VolumePosTheoretical + volume;

            if (feedback.Length > 0)
            {
                alarmCode = HandlerErrorCode(feedback);
            }
          
                // GetPosition runs after the wait whether or not an alarm was decoded, so the
                // tip's state is read after every move.
                GetPosition(hXTip);

            IsRunning = false;
            LogHelper.Error(feedback);
            return string.IsNullOrEmpty(feedback) ? 0 : -1;
        }
    }
}
