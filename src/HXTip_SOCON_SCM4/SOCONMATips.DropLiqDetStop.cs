/*
 * Carries out the dispense, tip-parameter, liquid-detection, sensor-read and stop operations of
 * the SOCON tip driver by forwarding each request to soconDevice and collecting its string
 * replies. Most operations append every command and WaitActionDone reply to one buffer. An empty
 * buffer means success, while any text means the device reported something; that text is logged
 * through LogHelperRecord and, for detection, turned into alarm codes by HandlerErrorCode.
 * DropDiti for one tip, SetTipParam, GetLiquidPos and Stop wrap their device calls in
 * SetBreak(true) and SetBreak(false), while the multi-tip drop and the detection calls set
 * IsRunning for their duration instead. After motion, GetPosition and the Y/Z readers refresh each
 * tip's position values.
 */
using DriverLibrary;
using SOCON.API;
using SOCON.API.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;


namespace DriverManager.HXTip_SOCON_SCM4
{
    /// <summary>
    /// SOCON电机驱动类
    /// </summary>
    public partial class SOCONMATips : TipsBase
    {
        /// <summary>
        /// 吐液（单针）
        /// </summary>
        /// <param name="hXTip"></param>
        /// <returns>-1-失败；0-成功</returns>
        public override int DropDiti(HXTip hXTip)
        {
            string ret;
            if (!_connected)
                return -1;

            SetBreak(true);
            // A missing soconDevice makes each call yield null, and concatenating null adds
            // nothing, so that case ends with an empty ret and a result of 0.
            ret = soconDevice?.DropDiti(hXTip.TipId);
            // The wait reply is appended as well, so a device error reported while waiting also
            // makes ret non-empty.
            ret += soconDevice?.WaitActionDone(hXTip.TipId, 10000);
            //设置状态值
            hXTip.TipState.VolumePosTheoretical = 0;
            GetPosition(hXTip);
            SetBreak(false);
            LogHelperRecord("DropDiti SOCON SCM", ret);
            // Returns 0 when neither call produced text and 1 otherwise; only the not-connected
            // case returns -1.
            return (string.IsNullOrEmpty(ret) ? 0 : 1);
        }

        /// <summary>
        /// 吐液（多针）
        /// </summary>
        /// <param name="hXTips"></param>
        /// <returns>-1-失败；0-成功</returns>
        public override int DropDiti(List<HXTip> hXTips)
        {
            int result;
            if (!_connected)
            {
                result = -1;
            }
            else
            {
                // IsRunning stays true from here until every command and wait below has finished.
                IsRunning = true;
                StringBuilder ret = new StringBuilder();
                // When IsAllTips holds, one DropDitiByMult command and one wait over all tip ids
                // serve the whole list; otherwise each enabled tip gets its own command.
                if (IsAllTips(hXTips))
                {
                    HXTip hXTip = hXTips[0];
                    ret.Append(soconDevice?.DropDitiByMult());
                    ret.Append(soconDevice?.WaitActionDone((from a in hXTips select a.TipId).ToList(), 10000));
                    hXTips.ForEach(s =>
                        s.TipState.VolumePosTheoretical = 0);
                    hXTips.ForEach(s => GetPosition(s));
                }
                else
                {
                    // All drop commands are sent before the first wait, so no command waits on
                    // another tip's completion; disabled tips are skipped in both loops and keep
                    // their state.
                    for (var i = 0; i < hXTips.Count; i++)
                    {
                        HXTip hXTip = hXTips[i];
                        if (!hXTip.Enable)
                            continue;
                        ret.Append(soconDevice?.DropDiti(hXTip.TipId));
                    }
                    for (int i = 0; i < hXTips.Count; i++)
                    {
                        HXTip hXTip = hXTips[i];
                        if (!hXTip.Enable)
                            continue;
                        ret.Append(soconDevice?.WaitActionDone(hXTip.TipId, 10000));
                        //设置状态值
                        hXTip.TipState.VolumePosTheoretical = 0;
                        GetPosition(hXTip);
                    }
                }
                IsRunning = false;
                LogHelperRecord("DropDiti SOCON SCM", ret.ToString());
                // Returns 0 only when no command or wait produced any text.
                result = (string.IsNullOrEmpty(ret.ToString()) ? 0 : 1);
            }
            return result;
        }

        /// <summary>
        /// 获取气压传感器值（单通道）
        /// </summary>
        /// <param name="hXTip"></param>
        /// <param name="value">气压值，单位为0.1PA</param>
        /// <returns>-1-失败；0-成功</returns>
        public override int GetAirPressureValue(HXTip hXTip, out float value)
        {
            // value is set before the connection check, so callers get 0 on failure too; when
            // connected, 0 is returned without querying the device.
            value = 0f;
            if (!_connected)
                return -1;
            return 0;
        }

        /// <summary>
        /// 设置工作头参数
        /// </summary>
        /// <param name="hXTip"></param>
        /// <returns>-1-失败；0-成功</returns>
        public override int SetTipParam(HXTip hXTip)
        {
            string ret = string.Empty;
            if (!_connected)
                return -1;

            SetBreak(true);
            // ForceSpeedHigh and ForceSpeedInit go to the InPower setters, MoveSpeedHigh and
            // MoveSpeedInit to the InLoose setters, and Current and IdleCurrent to the lock and
            // unlock phase settings, all sent as strings.
            ret = soconDevice?.SetSpeedHighInPower(hXTip.TipId, hXTip.ForceSpeedHigh.ToString());
            ret += soconDevice?.SetSpeedInitInPower(hXTip.TipId, hXTip.ForceSpeedInit.ToString());
            ret += soconDevice?.SetSpeedHighInLoose(hXTip.TipId, hXTip.MoveSpeedHigh.ToString());
            ret += soconDevice?.SetSpeedInitInLoose(hXTip.TipId, hXTip.MoveSpeedInit.ToString());
            ret += soconDevice?.SetPowerLockIPhase(hXTip.TipId, hXTip.Current.ToString());
            ret += soconDevice?.SetPowerUnLockIPhase(hXTip.TipId, hXTip.IdleCurrent.ToString());
            SetBreak(false);
            LogHelperRecord("SetTipParam-SOCON SCM", ret);
            // Here any reply text yields -1, whereas DropDiti reports it as 1.
            return (string.IsNullOrEmpty(ret) ? 0 : -1);
        }

        /// <summary>
        /// 采用TADM组件的方式进行吸液探底（单通道）
        /// </summary>
        /// <param name="alarmCode">输出报警码</param>
        /// <param name="hXTip">探测的通道</param>
        /// <param name="delaytimeAfterMove">移动到起始位后延迟，单位：毫秒</param>
        /// <param name="coefficient">探底系数，单位：10-6次方mm,缺省为自动,10表示倍数忽略！不小于探底电机速度(不小于2.5,不大于2.5-5.5)</param>
        /// <param name="isExistLiquidInTip">工作头里是否已存在液体</param>
        /// <param name="func">软件探底补充任务，建议为UI模拟操作，与探底线程一起同步运行，如取消则返回芯片</param>
        /// <returns>完成，-1-失败</returns>
        public override int SOPALiqDet(out AlarmCodeType alarmCode, HXTip hXTip, int delaytimeAfterMove = 200, int coefficient = 10, bool isExistLiquidInTip = false, Func<object> func = null)
        {
            // No device call is made; alarmCode is NONE and -1 is returned.
            alarmCode = AlarmCodeType.NONE;
            return -1;
        }

        /// <summary>
        /// 采用TADM组件的方式进行吸液探底（多个通道）
        /// </summary>
        /// <param name="alarmCode">输出报警码</param>
        /// <param name="hXTips">探测的通道集合</param>
        /// <param name="delaytimeAfterMove">移动到起始位后延迟，单位：毫秒</param>
        /// <param name="coefficient">探底系数，单位：10-6次方mm</param>
        /// <param name="isExistLiquidInTip">工作头里是否已存在液体</param>
        /// <param name="funcs">软件探底补充任务，建议为UI模拟操作，与探底线程一起同步运行，如取消则返回芯片</param>
        /// <returns>完成，-1-失败</returns>
        public override int SOPALiqDet(out AlarmCodeType[] alarmCode, List<HXTip> hXTips, int delaytimeAfterMove = 200, int coefficient = 10, bool isExistLiquidInTip = false, List<Func<object>> funcs = null)
        {
            // The alarm array is sized to the tip list (empty for null) and keeps its default
            // values; -1 is returned without any device call.
            alarmCode = (hXTips == null ? new AlarmCodeType[] { } : new AlarmCodeType[hXTips.Count]);
            return -1;
        }

        /// <summary>
        /// 吸液探底（单通道）
        /// </summary>
        /// <param name="alarmCode">输出报警码</param>
        /// <param name="hXTip">探测的通道</param>
        /// <param name="movetoSpeed">探测前移动所使用的速度</param>
        /// <param name="detSpeed">探测所使用的速度</param>
        /// <param name="startPos">探底开始的位置</param>
        /// <param name="maxPos">探底结束的位置</param>
        /// <param name="coefficient">探底系数，单位：10-6次方mm,缺省为自动,10表示倍数忽略！不小于探底电机速度(不小于2.5,不大于2.5-5.5)</param>
        /// <param name="delaytimeAfterMove">移动到起始位后延迟，单位：毫秒</param>
        /// <param name="isExistLiquidInTip">工作头里是否已存在液体</param>
        /// <param name="func">软件探底补充任务，建议为UI模拟操作，与探底线程一起同步运行，如取消则返回芯片</param>
        /// <returns>完成，-1-失败</returns>
        public override int SOPALiqDet(out AlarmCodeType alarmCode, HXTip hXTip, float movetoSpeed, float detSpeed, float startPos, float maxPos, bool isMicroVol = true, int delaytimeAfterMove = 200, int coefficient = 10, bool isExistLiquidInTip = false, Func<object> func = null)
        {
            alarmCode = AlarmCodeType.NONE;
            // A disabled tip counts as done (0), while an enabled tip without LiqDetEnable returns
            // -1; neither case sets IsRunning or sends anything.
            if (!hXTip.Enable)
                return 0;

            if (!hXTip.LiqDetEnable)
                return -1;

            IsRunning = true;
            StringBuilder ret = new StringBuilder();
            // tms is the travel span divided by the detection speed, rounded up: startPos 10,
            // maxPos 35 and detSpeed 10 give 2.5, so tms is 3.
            int tms = (int)Math.Ceiling(Math.Abs(maxPos - startPos) / detSpeed);
            // The command goes to the tip id's unit digit plus 20 and also carries the tip id
            // itself. When isExistLiquidInTip is set, both the detection type and the mode are
            // replaced by 3. LiqDetSpeed is sent multiplied by 10, so 5 becomes 50.
            ret.Append(soconDevice?.LiqDet(hXTip.TipId.UnitDigit() + 20, movetoSpeed, detSpeed, startPos, maxPos, coefficient,
                isExistLiquidInTip ? 3 : hXTip.LiqDecType, hXTip.TipId, hXTip.LiqDetSpeed * 10, isExistLiquidInTip ? 3 : hXTip.LiqDecMode, tms));
            int finaltid = hXTip.TipId;
            // Only the tip id is waited on here, with a limit of 10000.
            ret.Append(soconDevice?.WaitActionDone(finaltid, 10000));
            // The whole buffer, command replies included, goes to HandlerErrorCode; with no reply
            // alarmCode stays NONE.
            if (ret.Length > 0)
                alarmCode = HandlerErrorCode(ret.ToString());
            GetPosition(hXTip);
            GetZPosition(hXTip);
            IsRunning = false;
            LogHelperRecord("SOPALiqDet SOCON SCM", ret.ToString());
            return string.IsNullOrEmpty(ret.ToString()) ? 0 : -1;
        }

        /// <summary>
        /// 吸液探底（多个通道）
        /// </summary>
        /// <param name="alarmCode">输出报警码</param>
        /// <param name="hXTips">探测的通道集合</param>
        /// <param name="movetoSpeed">探测前移动所使用的速度</param>
        /// <param name="detSpeed">探测所使用的速度</param>
        /// <param name="startPos">探底开始的位置</param>
        /// <param name="maxPos">探底结束的位置</param>
        /// <param name="coefficient">探底系数，单位：10-6次方mm</param>
        /// <param name="delaytimeAfterMove">移动到起始位后延迟，单位：毫秒</param>
        /// <param name="isExistLiquidInTip">工作头里是否已存在液体</param>
        /// <param name="funcs">软件探底补充任务，建议为UI模拟操作，与探底线程一起同步运行，如取消则返回芯片</param>
        /// <returns>完成，-1-失败</returns>
        public override int SOPALiqDet(out AlarmCodeType[] alarmCode, List<HXTip> hXTips, float movetoSpeed, float detSpeed, float[] startPos, float[] maxPos, bool isMicroVol = true, int delaytimeAfterMove = 200, int coefficient = 10, bool isExistLiquidInTip = false, List<Func<object>> funcs = null)
        {
            // With a null list the alarm array is empty, but the IsAllTips call and the loops
            // below still use hXTips.
            alarmCode = (hXTips == null ? new AlarmCodeType[] { } : new AlarmCodeType[hXTips.Count]);
            IsRunning = true;
            StringBuilder ret = new StringBuilder();

            // The bulk path sends only startPos[0] and maxPos[0], so it needs IsAllTips and the
            // same value in every slot of each array; startPos {5,5} qualifies, but {5,6} falls
            // through to the per-tip loop.
            if (IsAllTips(hXTips) && startPos.Max() == startPos.Min() && maxPos.Max() == maxPos.Min())
            {
                HXTip hXTip = hXTips[0];
                string str = string.Empty;
                int tms = (int)Math.Ceiling(Math.Abs(maxPos[0] - startPos[0]) / detSpeed);
                // Type and mode come from hXTips[0] alone, so every tip runs with the first tip's
                // settings; on this path isExistLiquidInTip replaces only the mode with 3.
                ret.Append(soconDevice?.LiqDetByMult(movetoSpeed, detSpeed, startPos[0], maxPos[0], coefficient, hXTip.LiqDecType, (isExistLiquidInTip ? 3 : hXTip.LiqDecMode), hXTip.LiqDetSpeed * 10, tms));
                List<int> ltids = (from a in hXTips select a.TipId).ToList();
                // Waits on each tip id and also on its Z axis (unit digit + 20) that ran the
                // detection, so both have to report done before alarm codes are read.
                ltids.AddRange((from a in hXTips select a.TipId.UnitDigit() + 20).ToList());
                ret.Append(str = soconDevice?.WaitActionDone(ltids, 10000));
                hXTips.ForEach(s => GetPosition(s));
                // Only the wait reply is parsed, as comma-separated id:value pairs.
                // "1:2000,2:2200" becomes {1:"2000", 2:"2200"}, and a tip with id 2 then gets
                // HandlerErrorCode("2200"). Pieces without exactly one colon, or whose id is not
                // an integer, are ignored.
                if (!string.IsNullOrEmpty(str))
                {
                    //1:2000,2:2200
                    string[] retgps = str.Split(',');
                    Dictionary<int, string> dictids = new Dictionary<int, string>();
                    for (int i = 0; i < retgps.Length; i++)
                    {
                        string[] retgpids = retgps[i].Split(':');
                        int ito;
                        if (retgpids.Length == 2 && Int32.TryParse(retgpids[0], out ito))
                            dictids.Add(ito, retgpids[1]);
                    }
                    // Codes are matched to tips by TipId rather than by their order in the reply;
                    // tips absent from the reply keep the array's default value.
                    for (int i = 0; i < hXTips.Count; i++)
                    {
                        HXTip hxt = hXTips[i];
                        if (dictids.ContainsKey(hxt.TipId))
                            alarmCode[i] = HandlerErrorCode(dictids[hxt.TipId]);
                    }
                }
            }
            else
            {
                // Each tip that is both enabled and detection-enabled uses its own startPos[i] and
                // maxPos[i], so both arrays are indexed by position in hXTips; skipped tips keep
                // the default alarm code.
                for (var i = 0; i < hXTips.Count; i++)
                {
                    HXTip hXTip = hXTips[i];
                    if (!hXTip.Enable || !hXTip.LiqDetEnable)
                        continue;
                    int tms = (int)Math.Ceiling(Math.Abs(maxPos[i] - startPos[i]) / detSpeed);
                    ret.Append(soconDevice?.LiqDet(hXTip.TipId.UnitDigit() + 20, movetoSpeed, detSpeed, startPos[i], maxPos[i], coefficient,
                        hXTip.LiqDecType, hXTip.TipId, hXTip.LiqDetSpeed * 10, (isExistLiquidInTip ? 3 : hXTip.LiqDecMode), tms));
                }

                // All detection commands are issued before any wait. Each wait covers the tip id
                // and its unit-digit-plus-20 id, and only that tip's reply becomes its alarm code.
                for (var i = 0; i < hXTips.Count; i++)
                {
                    HXTip hXTip = hXTips[i];
                    if (!hXTip.Enable || !hXTip.LiqDetEnable)
                        continue;
                    string str = string.Empty;
                    ret.Append(str = soconDevice?.WaitActionDone(new List<int>() { hXTip.TipId, hXTip.TipId.UnitDigit() + 20 }, 10000));
                    if (!string.IsNullOrEmpty(str))
                        alarmCode[i] = HandlerErrorCode(str);
                    GetPosition(hXTip);
                    GetZPosition(hXTip);

                }
            }
            IsRunning = false;
            LogHelperRecord("SOPALiqDet SOCON SCM", ret.ToString());
            // Returns 0 only when no command or wait produced any text, even if some alarm codes
            // were set from the bulk reply.
            return string.IsNullOrEmpty(ret.ToString()) ? 0 : -1;
        }

        /// <summary>
        /// 读取Tip的液位传感器值
        /// </summary>
        /// <param name="hXTip"></param>
        /// <param name="value">液位传感器值，单位为微米</param>
        /// <returns>-1-失败；0-成功</returns>
        public override int GetLiquidPos(HXTip hXTip, out float value)
        {
            object ret;
            value = 0;
            if ((!_connected))
            {
                return -1;
            }
            SetBreak(true);
            if (soconDevice == null)
            {
                ret = null;
            }
            else
            {
                ret = soconDevice.GetZAxisLiquidPosE(hXTip.TipId);
            }
            // A null or non-numeric reply leaves value at 0, and the method still returns 0.
            float.TryParse((string)ret, out value);
            SetBreak(false);
            return 0;
        }

        /// <summary>
        /// 记录日志
        /// </summary>
        /// <param name="process"></param>
        /// <param name="message"></param>
        private void LogHelperRecord(string process, string message)
        {
            // Empty messages are not logged, so successful operations leave no log entry.
            if (!string.IsNullOrEmpty(message))
            {
                LogHelper.Info(process + " Hlj:" + message);
            }
        }

        /// <summary>
        /// 停止
        /// </summary>
        /// <param name="hXTip"></param>
        /// <returns>-1-失败；0-成功</returns>
        public override int Stop(HXTip hXTip)
        {
            if (!_connected)
                return -1;

            SetBreak(true);
            StringBuilder ret = new StringBuilder();
            // Three ids are stopped and waited on together: the tip id, and ids formed from its
            // unit digit plus 10 and plus 20.
            List<int> tipIds = new List<int>() { hXTip.TipId, hXTip.TipId.UnitDigit() + 10, hXTip.TipId.UnitDigit() + 20 };
            ret.Append(soconDevice?.Stop(tipIds));
            ret.Append(soconDevice?.WaitActionDone(tipIds, 10000));
            // After the wait, the tip's own, Y and Z positions are read back so the stored values
            // match where motion ended.
            GetPosition(hXTip);
            GetYPosition(hXTip);
            GetZPosition(hXTip);
            SetBreak(false);
            LogHelperRecord("Stop SOCON SCM", ret.ToString());
            // Returns 0 when stop and wait produced no text and 1 otherwise.
            return string.IsNullOrEmpty(ret.ToString()) ? 0 : 1;
        }
    }
}
