/*
 * Drives tip channels through the shared soconDevice object: dispensing, dropping tips,
 * liquid-level detection, axis parameter setup, stopping, and reading positions. Most command
 * methods first check the shared _connected flag, then send device commands and wait up to 10000
 * for the matching action ids. Afterwards they update the tip's TipState, refresh positions and
 * pass the collected reply text to WriteLog. Reply text doubles as the error channel: null or
 * empty means success, any text means failure, and only non-empty replies get logged. Batch
 * overloads issue every tip's command before waiting on any, so no tip's wait holds back another
 * tip's start.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using DriverLibrary;

namespace DriverManager.PrivaVia
{
    public partial class SOCONXYZTips : TipsBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int Dispense(out AlarmCodeType alarmCode, HXTip hXTip, float volume, bool isFollowup, float followupSpeed, float followupDistance, float sectionalArea, float suckbackVolume = 0, bool isSOPAReset = false)
        {
            int result;
            string ret;
            List<int> actIds;
            bool connected;
            alarmCode = AlarmCodeType.SUCCESS;
            // connected is true when the device is NOT connected, so the first branch is the
            // disconnected case.
            connected = !_connected;
            if (connected)
            {
                result = -1;
            }
            else if (!hXTip.Enable)
            {
                // A disabled tip is a no-op that still reports success and leaves alarmCode at
                // SUCCESS.
                result = 0;
            }
            else
            {
                // The action id built from TipId.UnitDigit() + 20 is also passed here. When
                // isFollowup is set, the wait below must include that same id. If soconDevice is
                // null, ret stays null, and that counts as success.
                ret = soconDevice?.DispenseWithZ(hXTip.TipId,
                                                volume,
                                                (int)hXTip.DispenseParam.MaxSpeed,
                                                (int)hXTip.DispenseParam.StartSpeed,
                                                (int)hXTip.DispenseParam.Acc,
                                                suckbackVolume,
                                                9000,
                                                7000,
                                                30,
                                                false,
                                                0,
                                                hXTip.TipId.UnitDigit() + 20,
                                                isFollowup,
                                                followupSpeed,
                                                followupDistance);
                actIds = new List<int> { hXTip.TipId };
                if (isFollowup) actIds.Add(hXTip.TipId.UnitDigit() + 20);
                // String concatenation treats a null reply as empty, so the two replies combine
                // without null checks.
                ret = ret + soconDevice?.WaitActionDone(actIds, 10000);//wait Y and single channel Z done
                // The net change is suckback minus dispensed volume. For example, volume 50 with
                // suckbackVolume 5 lowers VolumePosTheoretical by 45. This change is applied even
                // when the reply text reports an error.
                hXTip.TipState.VolumePosTheoretical += suckbackVolume - volume;
                GetPosition(hXTip);
                WriteLog(Locale.SOCONXYZTips_Dispatch, ret);//SOCON_XYZ喷液命令
                // Any reply text means failure (-1). alarmCode is never set from the reply in this
                // overload.
                result = string.IsNullOrEmpty(ret) ? 0 : -1;
            }
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int Dispense(out AlarmCodeType[] alarmCode, List<HXTip> hXTips, float[] volumes, bool isFollowup, float followupSpeed, float followupDistance, float sectionalArea, float[] suckbackVolumes = null, bool isSOPAReset = false)
        {
            // A null hXTips gets an empty alarm array. Past the connection check, though, the
            // loops read hXTips.Count, so the list must be non-null when connected.
            alarmCode = hXTips == null ? new AlarmCodeType[0] : new AlarmCodeType[hXTips.Count];
            if (!_connected) return -1;
            StringBuilder ret = new StringBuilder();
            HXTip hXTip;
            // Every tip in the list is commanded, whatever its Enable flag. volumes needs at least
            // hXTips.Count entries.
            for (int i = 0; i < hXTips.Count; i++)
            {
                hXTip = hXTips[i];
                ret.Append(soconDevice?.DispenseWithZ(hXTip.TipId,
                                                     volumes[i],
                                                     (int)hXTip.DispenseParam.MaxSpeed,
                                                     (int)hXTip.DispenseParam.StartSpeed,
                                                     (int)hXTip.DispenseParam.Acc,
                                                     suckbackVolumes == null || suckbackVolumes.Length != hXTips.Count ? 0 : suckbackVolumes[i],
                                                     9000,
                                                     7000,
                                                     30,
                                                     false,
                                                     0,
                                                     hXTip.TipId.UnitDigit() + 20,
                                                     isFollowup,
                                                     followupSpeed,
                                                     followupDistance));
            }
            // The second pass waits on each tip in list order and updates its volume and position,
            // after all commands are already running.
            for (int i = 0; i < hXTips.Count; i++)
            {
                hXTip = hXTips[i];
                List<int> actIds = new List<int> { hXTip.TipId };
                if (isFollowup) actIds.Add(hXTip.TipId.UnitDigit() + 20);
                ret.Append(soconDevice?.WaitActionDone(actIds, 10000));//wait Y and single channel Z done
                hXTip.TipState.VolumePosTheoretical -= volumes[i];
                // This uses the same length rule as the command loop, so the volume bookkeeping
                // matches what was sent.
                if (suckbackVolumes != null && suckbackVolumes.Length == hXTips.Count) hXTip.TipState.VolumePosTheoretical += suckbackVolumes[i];
                GetPosition(hXTip);
            }
            WriteLog(Locale.SOCONXYZTips_Dispatch, ret.ToString());//SOCON_XYZ喷液命令
            // alarmCode entries stay at their default, and one combined reply string decides the
            // result for the whole batch.
            return string.IsNullOrEmpty(ret.ToString()) ? 0 : -1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int DropDiti(HXTip hXTip)
        {
            int result;
            string ret;
            bool connected = !_connected;
            if (connected)
            {
                result = -1;
            }
            else
            {
                ret = soconDevice?.DropDiti(hXTip.TipId);
                ret = ret + soconDevice?.WaitActionDone(hXTip.TipId, 10000);//wait single channel Z done
                // A dropped tip holds no liquid, so the theoretical volume resets to 0 regardless
                // of the reply.
                hXTip.TipState.VolumePosTheoretical = 0;
                GetPosition(hXTip);
                WriteLog(Locale.SOCONXYZTips_Drop, ret);//SOCON_XYZ悬垂命令
                // On error this method returns 1, not -1. The -1 value is reserved for the
                // disconnected case.
                result = string.IsNullOrEmpty(ret) ? 0 : 1;
            }
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int DropDiti(List<HXTip> hXTips)
        {
            if (!_connected) return -1;
            StringBuilder ret = new StringBuilder();
            HXTip hXTip;
            for (int i = 0; i < hXTips.Count; i++)
            {
                hXTip = hXTips[i];
                // Disabled tips are skipped in both loops. They get no command and no wait, and
                // they keep their volume value.
                if (!hXTip.Enable) continue;
                ret.Append(soconDevice?.DropDiti(hXTip.TipId));
            }
            for (int i = 0; i < hXTips.Count; i++)
            {
                hXTip = hXTips[i];
                if (!hXTip.Enable) continue;
                ret.Append(soconDevice?.WaitActionDone(hXTip.TipId, 10000));//wait single channel Z done
                hXTip.TipState.VolumePosTheoretical = 0;
                GetPosition(hXTip);
            }
            WriteLog(
                Locale.SOCONXYZTips_Drop,
                ret.ToString()); //SOCON_XYZ悬垂命令
            return string.IsNullOrEmpty(ret.ToString()) ? 0 : 1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int GetAirPressureValue(HXTip hXTip, out float value)
        {
            int result;
            bool connected;
            // No reading is taken. value is always 0, and the result only reflects the connection
            // state.
            value = 0;
            connected = !_connected;
            if(connected)
            {
                result = -1;
            }
            else
            {
                result = 0;
            }

            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int SetTipParam(HXTip hXTip)
        {
            int result;
            string ret;//返回值
            HXAxis cam;//轴号
            if (!_connected) return -1;
            // The seven setter replies are concatenated, so any non-empty reply fails the whole
            // call.
            ret = soconDevice?.SetAxisJerk(hXTip.TipId, hXTip.Jerk.ToString());
            ret = ret + soconDevice?.SetAxisMaxSpeed(hXTip.TipId, hXTip.MaxSpeed.ToString());
            ret = ret + soconDevice?.SetAxisAcceleration(hXTip.TipId, hXTip.Min_Acc.ToString());
            ret = ret + soconDevice?.SetAxisDeceleration(hXTip.TipId, hXTip.Min_Dec.ToString());
            ret = ret + soconDevice?.SetActDecelerateStopEnable(hXTip.TipId, hXTip.ActDecelerateStopEnable.ToString());
            ret = ret + soconDevice?.SetAxisBackClearance(hXTip.TipId, hXTip.Hysteresis.ToString());
            ret = ret + soconDevice?.SetAxisRunOutDistance(hXTip.TipId, hXTip.PostPloughOffset.ToString());

            cam = GetZHXAxis();
            // The pulse ratio is sent only when it lies strictly between 0 and 1. For example, 0.5
            // is sent, while 0 or 1.0 is skipped.
            if (0 < cam.PulsePerMm && cam.PulsePerMm < 1)
            {
                soconDevice?.SetAxisPulsePerMm(cam.AxisID, cam.PulsePerMm);
            }
            // The replies from the pulse and home-offset setters are not added to ret, so they
            // cannot change the result or the log.
            soconDevice?.SetAxisHomeOffset(cam.AxisID, cam.HomeOffset);

            WriteLog("SetTipParam", ret);
            if (string.IsNullOrEmpty(ret))
            {
                result = 0;//成功
            }
            else
            {
                result = -1;
            }

            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int SOPALiqDet(out AlarmCodeType alarmCode, HXTip hXTip, int delaytimeAfterMove = 200, int coefficient = 10, bool isExistLiquidInTip = false, Func<object> func = null)
        {
            alarmCode = AlarmCodeType.SUCCESS;
            // This overload returns -1 without sending anything to the device.
            return -1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int SOPALiqDet(out AlarmCodeType[] alarmCode, List<HXTip> hXTips, int delaytimeAfterMove = 200, int coefficient = 10, bool isExistLiquidInTip = false, List<Func<object>> funcs = null)
        {
            alarmCode = hXTips == null ? new AlarmCodeType[0] : new AlarmCodeType[hXTips.Count];
            return -1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int SOPALiqDet(out AlarmCodeType alarmCode, HXTip hXTip, float movetoSpeed, float detSpeed, float startPos, float maxPos, bool isMicroVol = true, int delaytimeAfterMove = 200, int coefficient = 10, bool isExistLiquidInTip = false, Func<object> func = null)
        {
            alarmCode = AlarmCodeType.SUCCESS;
            StringBuilder ret = new StringBuilder();//返回值
            int waitAct;
            // Unlike the other commands, there is no _connected check here. A disabled tip returns
            // 0 before the LiqDetEnable check.
            if (!hXTip.Enable) return 0;
            if (!hXTip.LiqDetEnable) return -1;

            // waitAct is the travel distance divided by the detection speed, rounded up. For
            // example, start 10, max 30 and detSpeed 3 give 20/3 = 6.67, so waitAct is 7. detSpeed
            // must be non-zero for the count to be meaningful.
            waitAct = (int)Math.Ceiling(Math.Abs(maxPos - startPos) / detSpeed);

            // When liquid is already in the tip, 3 replaces both LiqDecType and LiqDecMode.
            // LiqDetSpeed is sent multiplied by 10.
            ret.Append(soconDevice?.LiqDet(hXTip.TipId.UnitDigit() + 20,
                                          movetoSpeed,
                                          detSpeed,
                                          startPos,
                                          maxPos,
                                          coefficient,
                                          isExistLiquidInTip ? 3 : hXTip.LiqDecType,
                                          hXTip.TipId,
                                          hXTip.LiqDetSpeed * 10,
                                          isExistLiquidInTip ? 3 : hXTip.LiqDecMode,
                                          waitAct));//液面探测
            // Only the TipId action is awaited here. The batch overload waits on both ids.
            ret.Append(soconDevice?.WaitActionDone(hXTip.TipId, 10000));//wait single channel Z done

            // alarmCode is derived only when some reply text exists. Otherwise it stays SUCCESS.
            if (ret.Length > 0) alarmCode = AlarmMsg2Code(ret.ToString());
            GetPosition(hXTip);
            GetZPosition(hXTip);
            WriteLog(Locale.SOCONXYZTips_LiquidLevelDetect, ret.ToString());//SOCON_XYZ液面探测
            return string.IsNullOrEmpty(ret.ToString()) ? 0 : -1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int SOPALiqDet(out AlarmCodeType[] alarmCode, List<HXTip> hXTips, float movetoSpeed, float detSpeed, float[] startPos, float[] maxPos, bool isMicroVol = true, int delaytimeAfterMove = 200, int coefficient = 10, bool isExistLiquidInTip = false, List<Func<object>> funcs = null)
        {
            alarmCode = hXTips == null ? new AlarmCodeType[0] : new AlarmCodeType[hXTips.Count];
            StringBuilder ret = new StringBuilder();//返回值
            HXTip hXTip;
            int waitAct;
            string result = string.Empty;
            // startPos and maxPos are indexed per tip and need at least hXTips.Count entries. The
            // Enable and LiqDetEnable flags are not checked in this overload.
            for (int i = 0; i < hXTips.Count; i++)
            {
                hXTip = hXTips[i];

                waitAct = (int)Math.Ceiling(Math.Abs(maxPos[i] - startPos[i]) / detSpeed);

                ret.Append(soconDevice?.LiqDet(hXTip.TipId.UnitDigit() + 20,
                                              movetoSpeed,
                                              detSpeed,
                                              startPos[i],
                                              maxPos[i],
                                              coefficient,
                                              hXTip.LiqDecType,
                                              hXTip.TipId,
                                              hXTip.LiqDetSpeed * 10,
                                              isExistLiquidInTip ? 3 : hXTip.LiqDecMode,
                                              waitAct));//液面探测
            }
            for (int i = 0; i < hXTips.Count; i++)
            {
                hXTip = hXTips[i];
                // result holds this tip's own reply, so each alarm code maps to the tip at the
                // same index. A null reply or device object counts as no error text.
                ret.Append(result = soconDevice?.WaitActionDone(new List<int> { hXTip.TipId, hXTip.TipId.UnitDigit() + 20 },
                                                               10000));//wait Y and single channel Z done
                if (!string.IsNullOrEmpty(result)) alarmCode[i] = AlarmMsg2Code(result);
                GetPosition(hXTip);
                GetZPosition(hXTip);
            }
            WriteLog(Locale.SOCONXYZTips_LiquidLevelDetect, ret.ToString());//SOCON_XYZ液面探测
            // Success requires every LiqDet and wait reply in the batch to be empty.
            return string.IsNullOrEmpty(ret.ToString()) ? 0 : -1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int GetLiquidPos(HXTip hXTip, out float value)
        {
            int result;
            value = 0;
            if(_connected)
            {
                // If parsing fails or the device is null, TryParse leaves value at 0, but the
                // result is still 0 because it depends only on the connection.
                float.TryParse(soconDevice?.ReadActLastPos(hXTip.TipId), out value);
                result = 0;
            }
            else
            {
                result = -1;
            }
            
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void WriteLog(string command, string received)
        {
            // Empty replies are the success case, so successful commands leave no log line.
            if (string.IsNullOrEmpty(received)) return;
            LogHelper.Info(Locale.SOCONXYZTips_Exexuted + ":" + command + Locale.SOCONXYZTips_Receive + ":" + received);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int Stop(HXTip hXTip)
        {
            int result;
            StringBuilder ret;//返回值
            List<int> actId;//动作号
            bool connected;
            connected = !_connected;
            if (connected)
            {
                result = -1;
            }
            else
            {
                ret = new StringBuilder();
                // Three action ids tied to the tip are stopped together: TipId itself, plus the
                // UnitDigit() + 10 and UnitDigit() + 20 ids. The wait below uses the same list.
                actId = new List<int> { hXTip.TipId, hXTip.TipId.UnitDigit() + 10, hXTip.TipId.UnitDigit() + 20 };
                ret.Append(soconDevice?.Stop(actId));//停止动作
                ret.Append(soconDevice?.WaitActionDone(actId, 10000));//等待动作完成

                // After stopping, the tip's position and its Y and Z positions are all refreshed.
                GetPosition(hXTip); 
                GetYPosition(hXTip);
                GetZPosition(hXTip);

                WriteLog(Locale.SOCONXYZTips_StopAction, ret.ToString());
                // As in DropDiti, an error returns 1 and only the disconnected case returns -1.
                result = string.IsNullOrEmpty(ret.ToString()) ? 0 : 1;//结果
            }
            return result;
        }
    }
}
