/*
 * Implements the dispensing side of a tip controller driver: setting the empty and block detection
 * thresholds, checking whether tips are mounted, and running dispense moves for one tip or
 * several, with or without a following Z axis. Each operation returns -1 when _connected is false.
 * On the paths that reach the device, IsRunning is set before the device work and cleared before
 * returning. Device calls return reply text, where an empty reply means success; replies are
 * joined, and 0 is returned only when the joined text is empty. After a dispense, each tip's
 * VolumePosTheoretical is adjusted, GetPosition refreshes the tip, and the reply text is logged.
 */
using DriverLibrary;
using SOCON.API;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DriverManager.HXTip_SOCON_SCM4
{
    /// <summary>
    /// Tip盒点胶控制板驱动类
    /// </summary>
    public partial class SOCONMATips : global::DriverLibrary.TipsBase
    {
        #region 方法
        #region 设备状态相关
        /// <summary>
        /// 为Tip 设置检测点胶与CIP是否点胶参数
        /// </summary>
        /// <param name="hXTip">要操作的Tip</param>
        /// <param name="isCheckEmpty">是否要检测TIp盒缺料</param>
        /// <param name="isCheckBlock">是否要检测TIp盒堵料</param>
        /// <param name="emptyThreshhold">缺料检测灵敏度[0-800],数值越大灵敏度越高; 超出范围时使用默认灵敏度</param>
        /// <param name="blockThreshhold">堵料检测灵敏度[0-800],数值越大灵敏度越高; 超出范围时使用默认灵敏度</param>
        /// <returns>>=0 成功,否则函数执行失败</returns>
        public override int SetDispenseCheckParam(HXTip hXTip, bool isCheckEmpty, bool isCheckBlock, float emptyThreshhold, float blockThreshhold)
        {
            int returnValue = 0;
            // No device work is attempted while disconnected, so the thresholds cached on hXTip
            // stay as they were.
            bool isNotExec = !_connected;
            if (isNotExec)
            {
                returnValue = -1;
                return returnValue;
            }
            IsRunning = true;
            // IsCheckDispense is on when either check is requested, and it is stored before any
            // device call.
            hXTip.IsCheckDispense = isCheckEmpty | isCheckBlock;
            if (!hXTip.IsCheckDispense)
            {
                // With both checks off, the method returns 0 without sending anything, so the
                // device and the cached thresholds keep their previous values.
                IsRunning = false;
                returnValue = 0;
                return returnValue;
            }
            StringBuilder strBuilder = new StringBuilder();
            string res = string.Empty;

            // A check that is turned off is sent as threshold 0. An out-of-range value for an
            // enabled check is replaced by the stored default, so 900 for an enabled empty check
            // becomes U08ovFNEjA.
            if (!isCheckEmpty)
            {
                emptyThreshhold = 0;
            }
            else if (emptyThreshhold < 0 || emptyThreshhold > 800)
            {
                emptyThreshhold = U08ovFNEjA;
            }
            if (!isCheckBlock)
            {
                blockThreshhold = 0;
            }
            else if (blockThreshhold < 0 || blockThreshhold > 800)
            {
                blockThreshhold = qugoqTOAJn;
            }

            // A threshold is sent only when it differs from the value cached on hXTip, so
            // repeating the same call sends nothing and returns 0.
            if (hXTip.DispenseEmptyThreshhold != emptyThreshhold)
            {
                res = soconDevice?.SetEmptyCheckThreshold(hXTip.TipId, emptyThreshhold.ToString());
                strBuilder.Append(res);
                // The cache is updated only on an empty reply, so a failed setting is retried on
                // the next call with the same value.
                if (string.IsNullOrEmpty(res))
                    hXTip.DispenseEmptyThreshhold = emptyThreshhold;
            }
            if (hXTip.DispenseBlockThreshhold != blockThreshhold)
            {
                res = soconDevice?.SetBlockCheckThreshold(hXTip.TipId, blockThreshhold.ToString());
                strBuilder.Append(res);
                if (string.IsNullOrEmpty(res))
                    hXTip.DispenseBlockThreshhold = blockThreshhold;
            }
            IsRunning = false;

            // Any reply text from either setting makes the result -1, even if the other setting
            // succeeded.
            returnValue = strBuilder.Length == 0 ? 0 : -1;
            return returnValue;
        }

        /// <summary>
        /// 检查某Tip是否安装
        /// </summary>
        /// <param name="hXTip">要检查的Tip</param>
        /// <returns>执行调用成功与否</returns>
        /// <param name="check">为true表示存在此Tip,否则不存在</param>
        public override int CheckTipIsMounted(HXTip hXTip, out bool check)
        {
            int returnValue = 0;
            //不需要检测的Tip视为已安装
            if (!hXTip.IsCheckTip || !hXTip.Enable)
            {
                // Tips that are disabled or have IsCheckTip off report check as true with success
                // and skip IsRunning and the device entirely.
                check = true;
                return returnValue;
            }
            IsRunning = true;
            // check is set to false before the connection test, so a failed call reports the tip
            // as not mounted.
            check = false;
            bool isNotExec = !_connected;
            // A missing device fails the same way as a lost connection.
            if (isNotExec || soconDevice == null)
            {
                IsRunning = false;
                returnValue = -1;
                return returnValue;
            }

            check = soconDevice.IsTipMounted(hXTip.TipId);
            IsRunning = false;
            returnValue = 0;
            return returnValue;
        }

        /// <summary>
        /// 检查数组中的Tip是否安装
        /// </summary>
        /// <param name="hXTips">要检查的Tip数组</param>
        /// <param name="check">各Tip的安装状态</param>
        /// <returns>0执行成功</returns>
        public override int CheckTipIsMounted(List<HXTip> hXTips, out bool[] check)
        {
            int returnValue = 0;
            // The check array matches hXTips index for index.
            check = new bool[hXTips.Count];
            for (int i = 0; i < hXTips.Count; i++)
            {
                // Each failed check adds -1, so 3 tips with 2 failures return -2. Any negative
                // total means at least one tip failed, while its check entry stays false.
                returnValue += CheckTipIsMounted(hXTips[i], out check[i]);
            }
            return returnValue;
        }
        #endregion

        #region Tip Dropper Action
        /// <summary>
        /// tip的点胶动作接口
        /// </summary>
        /// <param name="alarmCode">报警码</param>
        /// <param name="hXTip">指定tip</param>
        /// <param name="volume">点胶量</param>
        /// <param name="suckbackVolume">回吸量</param>
        /// <param name="isSOPAReset">如果为true 则不用等上一次吊吸完成</param>
        /// <returns>执行结果</returns>
        public override int Dispense(out AlarmCodeType alarmCode, HXTip hXTip, float volume, float suckbackVolume = 0f, bool isSOPAReset = false)
        {
            int returnValue = -1;
            alarmCode = default(AlarmCodeType);
            if (!_connected) return returnValue;
            IsRunning = true;

            //要执行的命令的回复信息(所有轴字符串的拼凑)
            string str = string.Empty;

            // The timeout scales with volume over MaxSpeed and has a floor of 10000 ms. For
            // example, volume 200 at MaxSpeed 100 gives 200/100*10*2000 = 40000 ms, while volume
            // 50 gives 10000 and uses the floor.
            int timeoutMS = Math.Max((int)(volume / hXTip.DispenseParam.MaxSpeed * 10 * 2000), 10000);
            // SOPAReset runs the suckback reset for the tip; the volume argument is used only for
            // the timeout.
            if (isSOPAReset)
            {
                //不用等待上一次吊吸信号
                str = ((SCDevice)soconDevice)?.SOPAReset(hXTip.TipId, (int)hXTip.DispenseParam.MaxSpeed
                 , (int)hXTip.DispenseParam.StartSpeed
                 , (int)hXTip.DispenseParam.Acc, suckbackVolume, false, 10, 3, 0, 0);
                str += ((SCDevice)soconDevice)?.WaitActionDone(hXTip.TipId, timeoutMS);
                // After a reset, the theoretical position is set to the suckback amount instead of
                // being adjusted from its old value.
                hXTip.TipState.VolumePosTheoretical = suckbackVolume;
            }
            else
            {
                str = ((SCDevice)soconDevice)?.Dispense(hXTip.TipId, volume, (int)hXTip.DispenseParam.MaxSpeed,
                           (int)hXTip.DispenseParam.StartSpeed, (int)hXTip.DispenseParam.Acc, suckbackVolume, 9000, 7000, 30, false, 0, 0, 5000, 100);
                str += ((SCDevice)soconDevice)?.WaitActionDone(hXTip.TipId, timeoutMS);
                // A normal dispense moves the theoretical position by the suckback minus the
                // volume. For example, volume 10 and suckback 2 lower it by 8.
                hXTip.TipState.VolumePosTheoretical += suckbackVolume - volume;
            }

            // GetPosition runs after the state update, so the refreshed tip reflects the finished
            // move.
            GetPosition(hXTip);
            IsRunning = false;
            LogHelperRecord("(SOCONTips2DropBase.Dispense) end.", str);
            // Command and wait replies are concatenated, so an error from either one makes the
            // result -1.
            returnValue = string.IsNullOrEmpty(str) ? 0 : -1;
            return returnValue;
        }

        /// <summary>
        /// TIP多连发点胶
        /// </summary>
        /// <param name="alarmCode">各Tip的报警码</param>
        /// <param name="hXTips">要使用的Tip</param>
        /// <param name="volumes">使用的Tip的点胶量,对应数组位置与Tip相同</param>
        /// <param name="suckbackVolumes">使用的Tip的回吸量,对应数组位置与Tip相同</param>
        /// <param name="isSOPAReset">如果为true 则不用等上一次吊吸完成</param>
        /// <returns>返回执行结果</returns>
        public override int Dispense(out AlarmCodeType[] alarmCode, List<HXTip> hXTips, float[] volumes, float[] suckbackVolumes = null, bool isSOPAReset = false)
        {
            // alarmCode is sized to the tip list and left at default values.
            alarmCode = (hXTips == null) ? (new AlarmCodeType[0]) : (new AlarmCodeType[hXTips.Count]);
            if (!_connected) return -1;

            //Run Begin
            IsRunning = true;

            //need execute cmd str
            StringBuilder retSB = new StringBuilder();

            //calculate timeout MS
            int timeoutMS = Math.Max((int)(volumes.Max() / hXTips[0].DispenseParam.MaxSpeed * 10 * 2000), 10000);
            // All commands are issued before any wait begins, so the tips dispense concurrently
            // instead of one after another.
            for (int i = 0; i < hXTips.Count; i++)
            {
                HXTip hXTip = hXTips[i];
                if (isSOPAReset)
                {
                    // Suckback values are used only when the array has one entry per tip;
                    // otherwise 0 is sent for every tip.
                    retSB.Append(((SCDevice)soconDevice)?.SOPAReset(hXTip.TipId, (int)hXTip.DispenseParam.MaxSpeed
                    , (int)hXTip.DispenseParam.StartSpeed, (int)hXTip.DispenseParam.Acc,
                    (suckbackVolumes == null || suckbackVolumes.Length != hXTips.Count) ? 0 : suckbackVolumes[i], false, 10, 3, 0, 0));

                }
                else
                {
                    retSB.Append(((SCDevice)soconDevice)?.Dispense(hXTip.TipId, volumes[i], (int)hXTip.DispenseParam.MaxSpeed,
                         (int)hXTip.DispenseParam.StartSpeed, (int)hXTip.DispenseParam.Acc,
                        (suckbackVolumes == null || suckbackVolumes.Length != hXTips.Count) ? 0 : suckbackVolumes[i], 9000, 7000, 30, false, 0, 0, 5000, 100));
                }
            }
            // The second pass waits on each tip in list order with the shared timeout. That
            // timeout comes from the largest volume and the first tip's MaxSpeed.
            for (int i = 0; i < hXTips.Count; i++)
            {
                HXTip hXTip = hXTips[i];
                //wait action done
                retSB.Append(((SCDevice)soconDevice)?.WaitActionDone(hXTip.TipId, timeoutMS));
                if (isSOPAReset)
                {
                    // After a reset, the position starts from 0, and the suckback is then added
                    // below when the array matches.
                    hXTip.TipState.VolumePosTheoretical = 0;
                }
                else
                {
                    hXTip.TipState.VolumePosTheoretical -= volumes[i];
                }
                // The same length rule as the commands decides whether suckback is added back to
                // the theoretical position.
                if (suckbackVolumes != null && suckbackVolumes.Length == hXTips.Count)
                    hXTip.TipState.VolumePosTheoretical += suckbackVolumes[i];
                GetPosition(hXTip);
            }
            //calculate returnValue param
            IsRunning = false;
            LogHelperRecord("(SOCONTips2DropBase.Dispense) end.", retSB.ToString());
            return string.IsNullOrEmpty(retSB.ToString()) ? 0 : -1;
        }

        /// <summary>
        /// TIP边飞边喷进针式点胶
        /// </summary>
        /// <param name="alarmCode">报警码</param>
        /// <param name="hXTip">Tip Id</param>
        /// <param name="volume">点胶量</param>
        /// <param name="isFollowup">是否需要边飞边点胶</param>
        /// <param name="followupSpeed">速度</param>
        /// <param name="followupDistance">距离</param>
        /// <param name="sectionalArea">截面积</param>
        /// <returns>调用执行结果</returns>
        public override int Dispense(out AlarmCodeType alarmCode, HXTip hXTip, float volume, bool isFollowup, float followupSpeed, float followupDistance, float sectionalArea, float suckbackVolume = 0, bool isSOPAReset = false)
        {
            int returnValue = -1;
            alarmCode = default(AlarmCodeType);
            if (!_connected) return returnValue;
            // A disabled tip is treated as done: the method returns 0 with no device call and no
            // state change.
            if (!hXTip.Enable)
            {
                returnValue = 0;
                return returnValue;
            }
            IsRunning = true;
            //要执行的命令的回复信息(所有轴字符串的拼凑)
            string str = string.Empty;

            // DispenseWithZ also drives a Z axis whose id is UtilityHelper.UnitDigit(TipId) + 20.
            // Whether that axis moves while dispensing depends on isFollowup and the followup
            // speed and distance.
            str = ((SCDevice)soconDevice)?.DispenseWithZ(hXTip.TipId, volume, (int)hXTip.DispenseParam.MaxSpeed,
                     (int)hXTip.DispenseParam.StartSpeed, (int)hXTip.DispenseParam.Acc,
                     suckbackVolume, 9000, 7000, 30, false, 0, UtilityHelper.UnitDigit(hXTip.TipId) + 20
                     , isFollowup, followupSpeed, followupDistance);

            //wait action done
            List<int> axisIds = new List<int> { hXTip.TipId };
            // When following is on, the wait also covers the Z axis, so the call returns only
            // after both the dispense and the Z motion finish.
            if (isFollowup) axisIds.Add(UtilityHelper.UnitDigit(hXTip.TipId) + 20);

            int timeoutMS = Math.Max((int)(volume / hXTip.DispenseParam.MaxSpeed * 10 * 2000), 10000);
            str += ((SCDevice)soconDevice)?.WaitActionDone(axisIds, timeoutMS);
            // The adjustment here is the same as in the single-tip dispense: the suckback minus
            // the volume.
            hXTip.TipState.VolumePosTheoretical += suckbackVolume - volume;

            GetPosition(hXTip);
            IsRunning = false;
            LogHelperRecord("(SOCONTips2DropBase.Dispense) end.", str);
            //calculate returnValue param
            returnValue = string.IsNullOrEmpty(str) ? 0 : -1;
            return returnValue;
        }

        /// <summary>
        /// Dispense - MA多连发(进针式)
        /// </summary>
        /// <param name="alarmCode">各Tip的报警码</param>
        /// <param name="hXTips">Tip Ids</param>
        /// <param name="volumes">点胶量</param>
        /// <param name="isFollowup">是否需要边飞边点胶</param>
        /// <param name="followupSpeed">速度</param>
        /// <param name="followupDistance">距离</param>
        /// <param name="sectionalArea">截面积</param>
        /// <returns>>=0 成功,否则函数执行失败</returns>
        public override int Dispense(out AlarmCodeType[] alarmCode, List<HXTip> hXTips, float[] volumes, bool isFollowup, float followupSpeed, float followupDistance, float sectionalArea, float[] suckbackVolumes = null, bool isSOPAReset = false)
        {
            // This path has the same connection, array sizing and timeout rules as the multi-tip
            // dispense above.
            alarmCode = (hXTips == null) ? (new AlarmCodeType[0]) : (new AlarmCodeType[hXTips.Count]);
            if (!_connected) return -1;

            //Run Begin
            IsRunning = true;

            //need execute cmd str
            StringBuilder retSB = new StringBuilder();

            //calculate timeout MS
            int timeoutMS = Math.Max((int)(volumes.Max() / hXTips[0].DispenseParam.MaxSpeed * 10 * 2000), 10000);

            // A single DispenseByMult command is used only when IsAllTips accepts the
            // tips, all volumes are equal, and all suckback volumes are equal or suckback was not
            // given. Otherwise each tip is sent its own command.
            if (IsAllTips(hXTips) && volumes.Min() == volumes.Max()
                && ((suckbackVolumes == null || suckbackVolumes.Length != hXTips.Count) ? true : suckbackVolumes.Min() == suckbackVolumes.Max()))
            {
                // In the shared-command branch, the first tip supplies the speeds, acceleration,
                // volume and suckback for every tip.
                HXTip hXTip = hXTips[0];
                retSB.Append(soconDevice?.DispenseByMult(volumes[0], (int)hXTip.DispenseParam.MaxSpeed,
                     (int)hXTip.DispenseParam.StartSpeed, (int)hXTip.DispenseParam.Acc,
                     (suckbackVolumes == null || suckbackVolumes.Length != hXTips.Count) ? 0 : suckbackVolumes[0], 9000, 7000, isFollowup, followupSpeed, followupDistance));

                //wait action done
                List<int> axisIds = hXTips.Select((x) => x.TipId).ToList();
                // The Z axis ids here are TipId % 10 + 20, so tip 13 adds axis 23. These are
                // waited on together with every tip axis.
                if (isFollowup) axisIds.AddRange(hXTips.Select((x) => x.TipId % 10 + 20).ToList());
                retSB.Append(((SCDevice)soconDevice)?.WaitActionDone(axisIds, timeoutMS));
                // Every tip is lowered by the shared volume, then raised by the shared suckback
                // when the suckback array matches the tip count.
                hXTips.ForEach((x) => x.TipState.VolumePosTheoretical -= volumes[0]);
                if (suckbackVolumes != null && suckbackVolumes.Length == hXTips.Count)
                    hXTips.ForEach((x) => x.TipState.VolumePosTheoretical += suckbackVolumes[0]);

                hXTips.ForEach((y) =>
                {
                    GetPosition(y);
                });
            }
            else
            {
                // In the per-tip branch, each tip gets its own volume, suckback and Z axis. All
                // commands are sent before any wait.
                for (int i = 0; i < hXTips.Count; i++)
                {
                    HXTip hXTip = hXTips[i];
                    retSB.Append(((SCDevice)soconDevice)?.DispenseWithZ(hXTip.TipId, volumes[i], (int)hXTip.DispenseParam.MaxSpeed,
                         (int)hXTip.DispenseParam.StartSpeed, (int)hXTip.DispenseParam.Acc,
                         (suckbackVolumes == null || suckbackVolumes.Length != hXTips.Count) ? 0 : suckbackVolumes[i], 9000, 7000, 30, false, 0,
                         UtilityHelper.UnitDigit(hXTip.TipId) + 20, isFollowup, followupSpeed, followupDistance));
                }
                for (int i = 0; i < hXTips.Count; i++)
                {
                    HXTip hXTip = hXTips[i];
                    //wait action done
                    List<int> axisIds = new List<int> { hXTip.TipId };
                    // Each wait covers the tip and, when following is on, its own Z axis.
                    if (isFollowup) axisIds.Add(UtilityHelper.UnitDigit(hXTip.TipId) + 20);
                    retSB.Append(((SCDevice)soconDevice)?.WaitActionDone(axisIds, timeoutMS));
                    // The theoretical position is updated after that tip's wait, whatever its
                    // reply was.
                    hXTip.TipState.VolumePosTheoretical -= volumes[i];
                    if (suckbackVolumes != null && suckbackVolumes.Length == hXTips.Count)
                        hXTip.TipState.VolumePosTheoretical += suckbackVolumes[i];
                    GetPosition(hXTip);
                }
            }
            //calculate returnValue param
            IsRunning = false;
            LogHelperRecord("(SOCONTips2DropBase.Dispense) end.", retSB.ToString());
            // Replies from every command and every wait are joined, so an error on any tip makes
            // the whole call return -1.
            return string.IsNullOrEmpty(retSB.ToString()) ? 0 : -1;
        }
        #endregion
        #endregion
    }
}
