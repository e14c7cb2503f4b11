/*
 * Sends aspirate commands for one or several tips to soconDevice and stores the speed settings
 * those commands read. Each Aspirate overload issues its motion command, waits up to 10000 for the
 * tip (and in the follow-up forms a second axis) to finish, and adds the requested volume to
 * TipState.VolumePosTheoretical. It then turns any returned text into an alarm code, refreshes the
 * tip position with GetPosition and logs the text under string id 10022. Empty text means success.
 * SetVelocity writes MaxSpeed, StartSpeed and Acc into AspirateParam and DispenseParam, so it only
 * affects Aspirate overloads called after it that read those fields.
 */
namespace DriverManager.PrivaVia
{
    using global::DriverLibrary;
    using DriverManager;
    using System.Collections.Generic;
    using System.Text;
    public partial class SOCONXYZTips : TipsBase
    {
        /// <summary>
        /// 执行吸液动作 
        /// </summary>
        /// <param name="alarmCode">警报码</param>
        /// <param name="hXTip">hx吸头</param>
        /// <param name="volume">区域量</param>
        /// <param name="isAir">是否进行空气吸（true：是/false：否）</param>
        /// <param name="aspirateChk">吸头是否启动吸液检测（true：是/false：否）</param>
        /// <returns>0：成功/-1：失败</returns>
        public override int Aspirate(out AlarmCodeType alarmCode, HXTip hXTip, float volume, bool isAir = false, bool aspirateChk = false)
        {
            // An out parameter must be assigned before any return, so the alarm is cleared first.
            alarmCode = AlarmCodeType.NONE;
            // When not connected it returns before any device call, and the volume counter is not
            // touched.
            if (!_connected) return -1;
            // A disabled tip is reported as success without sending a command or changing its
            // volume.
            if (!hXTip.Enable) return 0;
            string cmd = string.Empty;
            // In air mode the detection argument is forced to false. Otherwise detection is on
            // only when the caller asks for it and the tip's IsCheckAspirate allows it. The speed
            // fields are truncated to int.
            cmd = isAir ?
                soconDevice?.AspirateSOCA(hXTip.TipId, volume, (int)hXTip.AspirateParam.MaxSpeed, (int)hXTip.AspirateParam.StartSpeed, (int)hXTip.AspirateParam.Acc, false, false, false, 0f, 0f, 0f, 3, 0f, 0, 5000, 100f, 0f) :
                soconDevice?.AspirateSOCA(hXTip.TipId, volume, (int)hXTip.AspirateParam.MaxSpeed, (int)hXTip.AspirateParam.StartSpeed, (int)hXTip.AspirateParam.Acc, false, aspirateChk && hXTip.IsCheckAspirate, false, 0f, 0f, 0f, 3, 0f, 0, 5000, 100f, 0f);
            // String concatenation treats null as empty, so cmd is non-null here even if
            // soconDevice is null. It holds the aspirate reply followed by the wait reply.
            cmd += soconDevice?.WaitActionDone(hXTip.TipId, 10000);
            // The theoretical volume grows by the requested amount even when the device returned a
            // message.
            hXTip.TipState.VolumePosTheoretical += volume;
            bool isLog = cmd.Length > 0;
            // The alarm code comes from the combined text of both calls.
            if (isLog) alarmCode = AlarmMsg2Code(cmd);
            GetPosition(hXTip);
            WriteLog(StringId.GetStringId(10022), cmd);
            // Text from either the command or the wait makes the result -1.
            return string.IsNullOrEmpty(cmd) ? 0 : -1;
        }

        /// <summary>
        /// 执行吸液动作 
        /// </summary>
        /// <param name="alarmCode">警报码</param>
        /// <param name="hXTips">hx吸头清单</param>
        /// <param name="volumes">区域量清单</param>
        /// <param name="isAir">是否进行空气吸（true：是/false：否）</param>
        /// <param name="aspirateChk">吸头是否启动吸液检测（true：是/false：否）</param>
        /// <returns>0：成功/1：失败/-1：未连接</returns>
        public override int Aspirate(out AlarmCodeType[] alarmCode, List<HXTip> hXTips, float[] volumes, bool isAir = false, bool aspirateChk = false)
        {
            // The array is sized before the connection check, so the caller gets one slot per tip,
            // or an empty array for a null list, even on the -1 path.
            alarmCode = new AlarmCodeType[hXTips?.Count ?? 0];
            if (!_connected) return -1;
            var strbd = new StringBuilder();
            // Each command is sent before the first wait. Unlike the single-tip form, Enable is
            // not checked, and volumes needs at least as many entries as hXTips.
            for (int i = 0; i < hXTips.Count; i++)
            {
                var hXTip = hXTips[i];
                // In the air branch each speed is truncated to int and widened back to float, so
                // 1500.7 becomes 1500.
                strbd.Append(isAir ? soconDevice?.AspirateSOCA(hXTip.TipId, volumes[i], (float)(int)hXTip.AspirateParam.MaxSpeed, (float)(int)hXTip.AspirateParam.StartSpeed, (float)(int)hXTip.AspirateParam.Acc, false, false, false, 0f, 0f, 0f, 3, 0f, 0, 5000, 100f, 0f) :
                    soconDevice?.AspirateSOCA(hXTip.TipId, volumes[i], (int)hXTip.AspirateParam.MaxSpeed, (int)hXTip.AspirateParam.StartSpeed, (int)hXTip.AspirateParam.Acc, false, aspirateChk && hXTip.IsCheckAspirate, false, 0f, 0f, 0f, 3, 0f, 0, 5000, 100f, 0f));
            }
            // The waits run in list order, and each one is limited to 10000.
            for (int i = 0; i < hXTips.Count; i++)
            {
                var hXTip = hXTips[i];
                string msg = string.Empty;
                strbd.Append(msg = soconDevice?.WaitActionDone(hXTip.TipId, 10000));
                hXTip.TipState.VolumePosTheoretical += volumes[i];
                // Only tips whose wait returned text get an alarm; the others keep the array's
                // default value.
                if (msg.Length > 0)
                    alarmCode[i] = AlarmMsg2Code(msg);
                GetPosition(hXTip);
            }
            // One log entry holds every command and wait reply for the batch.
            WriteLog(StringId.GetStringId(10022), strbd.ToString());
            // This returns 1 rather than -1, so callers can tell a device message apart from a
            // missing connection.
            return string.IsNullOrEmpty(strbd.ToString()) ? 0 : 1;
        }

        /// <summary>
        /// 执行吸液动作
        /// </summary>
        /// <param name="alarmCode">警报码</param>
        /// <param name="hXTip">hx吸头</param>
        /// <param name="volume">区域量</param>
        /// <param name="speed">速度</param>
        /// <param name="accel">加速度</param>
        /// <param name="isAir">是否进行空气吸（true：是/false：否）</param>
        /// <param name="aspirateChk">吸头是否启动吸液检测（true：是/false：否）</param>
        /// <returns>0：成功/-1：失败</returns>
        public override int Aspirate(out AlarmCodeType alarmCode, HXTip hXTip, float volume, float speed, float accel, float decel, bool isAir = false, bool aspirateChk = false)
        {
            // The caller's speed and accel replace MaxSpeed and Acc for this call only. StartSpeed
            // still comes from the tip, and nothing is written back to AspirateParam.
            alarmCode = AlarmCodeType.NONE;
            // This form has no Enable check, so a disabled tip is still driven.
            if (!_connected) return -1;
            string cmd = string.Empty;
            cmd = isAir ?
                soconDevice?.AspirateSOCA(hXTip.TipId, volume, (int)speed, (int)hXTip.AspirateParam.StartSpeed, (int)accel, false, false, false, 0f, 0, 5000, 100f, 0f) :
                soconDevice?.AspirateSOCA(hXTip.TipId, volume, (int)speed, (int)hXTip.AspirateParam.StartSpeed, (int)accel, aspirateChk && hXTip.IsCheckAspirate, false, false, 0f, 0, 5000, 100f, 0f);
            cmd += soconDevice?.WaitActionDone(hXTip.TipId, 10000);
            hXTip.TipState.VolumePosTheoretical += volume;
            bool isLog = cmd.Length > 0;
            if (isLog) alarmCode = AlarmMsg2Code(cmd);
            GetPosition(hXTip);
            WriteLog(StringId.GetStringId(10022), cmd);
            return string.IsNullOrEmpty(cmd) ? 0 : -1;
        }

        /// <summary>
        /// 执行吸液动作
        /// </summary>
        /// <param name="alarmCode">警报码</param>
        /// <param name="hXTip">hx吸头</param>
        /// <param name="volume">区域量</param>
        /// <param name="isFollowup">是否跟随（true：是/false：否）</param>
        /// <param name="followupSpeed">跟随速度</param>
        /// <param name="followupDistance">跟随距离</param>
        /// <param name="sectionalArea">截面积</param>
        /// <param name="isAir">是否进行空气吸（true：是/false：否）</param>
        /// <param name="aspirateChk">吸头是否启动吸液检测（true：是/false：否）</param>
        /// <returns>0：成功/-1：失败</returns>
        public override int Aspirate(out AlarmCodeType alarmCode, HXTip hXTip, float volume, bool isFollowup, float followupSpeed, float followupDistance, float sectionalArea, bool isAir = false, bool aspirateChk = false)
        {
            // This follow-up form moves the tip together with a second axis whose id is
            // UtilityHelper.UnitDigit(TipId) + 20.
            alarmCode = AlarmCodeType.NONE;
            if (!_connected) return -1;
            if (!hXTip.Enable) return 0;
            string cmd = string.Empty;
            // & binds tighter than &&, so detection needs not-air and aspirateChk, and then
            // IsCheckAspirate. For example, isAir=false, aspirateChk=true and
            // IsCheckAspirate=false gives false.
            cmd = soconDevice?.AspirateWithZ(hXTip.TipId, volume, (int)hXTip.AspirateParam.MaxSpeed, (int)hXTip.AspirateParam.StartSpeed, (int)hXTip.AspirateParam.Acc,
                UtilityHelper.UnitDigit(hXTip.TipId) + 20, isFollowup, !isAir & aspirateChk && hXTip.IsCheckAspirate, false, followupSpeed, followupDistance, 0f, 0f, false, 0f);
            // The wait always covers both the tip and the second axis, even when isFollowup is
            // false.
            cmd += soconDevice?.WaitActionDone(new List<int> { hXTip.TipId, UtilityHelper.UnitDigit(hXTip.TipId) + 20 }, 10000);
            hXTip.TipState.VolumePosTheoretical += volume;
            bool isLog = cmd.Length > 0;
            if (isLog) alarmCode = AlarmMsg2Code(cmd);
            GetPosition(hXTip);
            WriteLog(StringId.GetStringId(10022), cmd);
            return string.IsNullOrEmpty(cmd) ? 0 : -1;
        }

        /// <summary>
        /// 执行吸液动作
        /// </summary>
        /// <param name="alarmCode">警报码</param>
        /// <param name="hXTips">hx吸头清单</param>
        /// <param name="volumes">区域量清单</param>
        /// <param name="isFollowup">是否跟随（true：是/false：否）</param>
        /// <param name="followupSpeed">跟随速度</param>
        /// <param name="followupDistance">跟随距离</param>
        /// <param name="sectionalArea">截面积</param>
        /// <param name="isAir">是否进行空气吸（true：是/false：否）</param>
        /// <param name="aspirateChk">吸头是否启动吸液检测（true：是/false：否）</param>
        /// <returns>0：成功/1：失败/-1：未连接</returns>
        public override int Aspirate(out AlarmCodeType[] alarmCode, List<HXTip> hXTips, float[] volumes, bool isFollowup, float followupSpeed, float followupDistance, float sectionalArea, bool isAir = false, bool aspirateChk = false)
        {
            // As in the other list form, the alarm array exists before the connection check.
            alarmCode = new AlarmCodeType[hXTips?.Count ?? 0];
            if (!_connected) return -1;
            var strbd = new StringBuilder();
            for (int i = 0; i < hXTips.Count; i++)
            {
                var hXTip = hXTips[i];
                // Only the follow-up speed and distance are named. The remaining optional
                // arguments of AspirateWithZ keep their defaults.
                strbd.Append(soconDevice?.AspirateWithZ(hXTip.TipId, volumes[i], (int)hXTip.AspirateParam.MaxSpeed, (int)hXTip.AspirateParam.StartSpeed, (int)hXTip.AspirateParam.Acc,
                        UtilityHelper.UnitDigit(hXTip.TipId) + 20, isFollowup, !isAir & aspirateChk && hXTip.IsCheckAspirate, followupSpeed: followupSpeed, followupDistance: followupDistance));
            }
            // msg is shared across iterations and overwritten by each wait.
            string msg = string.Empty;
            for (int i = 0; i < hXTips.Count; i++)
            {
                var hXTip = hXTips[i];
                var filter = new List<int>() { hXTip.TipId };
                // The second axis is added to the wait only when following up, unlike the
                // single-tip form.
                if (isFollowup) filter.Add(UtilityHelper.UnitDigit(hXTip.TipId) + 20);
                strbd.Append(msg = soconDevice?.WaitActionDone(filter, 10000));
                hXTip.TipState.VolumePosTheoretical += volumes[i];
                // AlarmMsg2Code runs for every tip, including tips whose reply was empty, so each
                // slot holds whatever it returns for that text.
                alarmCode[i] = AlarmMsg2Code(msg);
                GetPosition(hXTip);
            }
            WriteLog(StringId.GetStringId(10022), strbd.ToString());
            // Any text from any tip gives 1, and -1 is reserved for a missing connection.
            return string.IsNullOrEmpty(strbd.ToString()) ? 0 : 1;
        }

        /// <summary>
        /// 设置HXTip运动速度
        /// </summary>
        /// <param name="hXTip">hx吸头</param>
        /// <param name="speed">速度</param>
        /// <param name="accel">加速度</param>
        /// <param name="decel">减速度</param>
        /// <returns>0：成功/-1：失败</returns>

        public override int SetVelocity(HXTip hXTip, float speed, float accel, float decel)
        {
            // Not connected returns -1 and leaves the tip's parameters unchanged.
            if (!_connected) return -1;
            // A non-zero speed is scaled by 10 and shared by aspirate and dispense, with
            // StartSpeed at half of it. For example, speed 50 gives MaxSpeed 500 and StartSpeed
            // 250.
            if (speed != 0)
            {
                hXTip.AspirateParam.MaxSpeed = speed * 10f;
                hXTip.AspirateParam.StartSpeed = hXTip.AspirateParam.MaxSpeed / 2f;
                hXTip.DispenseParam.MaxSpeed = speed * 10f;
                hXTip.DispenseParam.StartSpeed = hXTip.DispenseParam.MaxSpeed / 2f;
            }
            else
            {
                // A zero speed selects 1000 for both directions, with StartSpeed 500.
                hXTip.AspirateParam.MaxSpeed = 1000f;
                hXTip.AspirateParam.StartSpeed = hXTip.AspirateParam.MaxSpeed / 2f;
                hXTip.DispenseParam.MaxSpeed = 1000f;
                hXTip.DispenseParam.StartSpeed = hXTip.DispenseParam.MaxSpeed / 2f;
            }
            // A non-zero accel is also scaled by 10, so 300 becomes 3000 for both directions.
            if (accel != 0)
            {
                hXTip.AspirateParam.Acc = accel * 10f;
                hXTip.DispenseParam.Acc = accel * 10f;
            }
            else
            {
                // With zero accel the defaults differ by direction: 20000 for aspirate and 200000
                // for dispense.
                hXTip.AspirateParam.Acc = 20000f;
                hXTip.DispenseParam.Acc = 200000f;
            }
            return 0;
        }

        /// <summary>
        /// 设置HXTip运动速度
        /// </summary>
        /// <param name="hXTip">hx吸头</param>
        /// <param name="speedAspirate">吸液速度</param>
        /// <param name="accelAspirate">吸液加速度</param>
        /// <param name="decelAspirate">吸液减速度</param>
        /// <param name="speedDispense">排液速度</param>
        /// <param name="accelDispense">排液加速度</param>
        /// <param name="decelDispense">排液减速度</param>
        /// <returns>0：成功/-1：失败</returns>
        public override int SetVelocity(HXTip hXTip, float speedAspirate, float accelAspirate, float decelAspirate,
            float speedDispense, float accelDispense, float decelDispense)
        {
            // Aspirate and dispense values are set independently here, each scaled by 10 unless
            // zero.
            if (!_connected) return -1;
            if (speedAspirate != 0)
            {
                hXTip.AspirateParam.MaxSpeed = speedAspirate * 10f;
            }
            else
            {
                hXTip.AspirateParam.MaxSpeed = 1000f;
            }
            // StartSpeed is derived after MaxSpeed is chosen, so it is always half of it. For
            // example, speedAspirate 0 gives 1000 and 500.
            hXTip.AspirateParam.StartSpeed = hXTip.AspirateParam.MaxSpeed / 2f;
            if (accelAspirate != 0)
            {
                hXTip.AspirateParam.Acc = accelAspirate * 10f;
            }
            else
            {
                hXTip.AspirateParam.Acc = 20000f;
            }
            if (speedDispense != 0)
            {
                hXTip.DispenseParam.MaxSpeed = speedDispense * 10f;
            }
            else
            {
                // A zero dispense speed defaults to 5000 here, while the single-speed overload
                // uses 1000.
                hXTip.DispenseParam.MaxSpeed = 5000f;
            }
            hXTip.DispenseParam.StartSpeed = hXTip.DispenseParam.MaxSpeed / 2f;
            if (accelDispense != 0)
            {
                hXTip.DispenseParam.Acc = accelDispense * 10f;
            }
            else
            {
                // The zero-accel defaults match the other overload: 20000 for aspirate and 200000
                // for dispense.
                hXTip.DispenseParam.Acc = 200000f;
            }
            return 0;
        }

    }
}
