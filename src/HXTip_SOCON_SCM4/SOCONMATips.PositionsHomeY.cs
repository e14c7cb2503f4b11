/*
 * Drives the Y axes (homing and absolute moves), stops tips, and reads back Z, Y and liquid-level
 * positions into cached fields. Tips are mapped to HXAxis records in AxisCollect through Tip2AxisY
 * and Tip2Z1Tip, and each read stores CurPos with a timestamp and an updated flag. Motion methods
 * send a command to soconDevice and then call WaitActionDone, appending any returned text to a
 * StringBuilder. Empty text counts as success, IsRunning is true while the command runs, and the
 * text is logged through LogHelperRecord. Z and Y reads share the YaooUwMnF2 lock, liquid reads
 * use objRef, and GetSDPosition derives neighbour gaps from freshly read Y values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using DriverLibrary;
using SOCON.API;

namespace DriverManager.HXTip_SOCON_SCM4
{
    public partial class SOCONMATips : TipsBase
    {
        /// <summary>
        /// 停止当前电机运动
        /// </summary>
        /// <returns></returns>
        public override int Stop(List<HXTip> hXTips)
        {
            // Stops the Z and Y axes and the plunger of the given tips together and waits up to 10 s for
            // them to halt. Any text returned by the controller counts as a failure, giving 1.
            // With no controller object, the result is 0.
            if (!_connected) return -1;
            IsRunning = true;
            StringBuilder ret = new StringBuilder();
            // The id list holds UnitDigit()+20 for every tip, then UnitDigit()+10, then the raw
            // TipId, so each tip adds three ids; the same list is passed to both Stop and the
            // wait.
            var List = hXTips.Select(s => s.TipId.UnitDigit() + 20).ToList();
            List.AddRange(hXTips.Select(s => s.TipId.UnitDigit() + 10).ToList());
            List.AddRange(hXTips.Select(s => s.TipId).ToList());
            ret.Append(soconDevice?.Stop(List));
            ret.Append(soconDevice?.WaitActionDone(List, 10000));
            // Positions are read back even when the stop or the wait reports an error.
            hXTips.ForEach(GetAllPositions);
            IsRunning = false;
            LogHelperRecord("急停", ret.ToString());
            return string.IsNullOrEmpty(ret.ToString()) ? 0 : 1;
        }

        public int GetPosition(HXTip hXTip)
        {
            // Liquid-level reads are serialized on objRef, not on the lock the Z and Y reads use,
            // so the two kinds of read do not block each other.
            lock (objRef)
            {
                if (!_connected) return -1;
                try
                {
                    var flag = false;
                    float absPos = 0;
                    GetLiquidPos(hXTip, out absPos);
                    var level = hXTip.LiquidLevel;
                    level.LastPos = absPos;
                    // LastPos always takes the new reading, but Pos changes only on a jump over 1:
                    // with Pos 10.0 and a reading of 10.8, Pos stays 10.0; a reading of 11.5 would
                    // replace it.
                    flag = Math.Abs(absPos - level.Pos) > 1f;
                    if (flag)
                    {
                        level.Pos = absPos;
                    }
                    // The updated flag and time are set on every read that does not throw, even
                    // when Pos was left unchanged.
                    level.IsUpdated = true;
                    level.UpdatedTime = DateTime.Now;
                    return 0;
                }
                catch (Exception)
                {
                    return -1;
                }
            }
        }

        public int GetZPosition(HXTip hXTip)
        {
            // With no device object the cached position stays as it is and 0 is still returned;
            // any exception, including First finding no Z axis, gives -1.
            lock (YaooUwMnF2)
            {
                try
                {
                    var y = Tip2Z1Tip(hXTip);
                    if (soconDevice != null)
                    {
                        var pos = soconDevice.GetZ(y.AxisId);
                        y.CurPos = pos;
                        y.CurPosUpdatedTime = DateTime.Now;
                        y.IsCurPosUpdated = true;
                    }
                    return 0;
                }
                catch (Exception)
                {
                    return -1;
                }
            }
        }

        /// <summary>
        /// 获取吸头自身的Z坐标（通过驱动类方法获取）
        /// </summary>
        /// <returns></returns>
        public int GetZPosition(List<HXTip> hXTips)
        {
            lock (YaooUwMnF2)
            {
                try
                {
                    // Tips are read in list order under one lock; if one throws, the tips before
                    // it keep their new values and the result is -1.
                    for (var i = 0; i < hXTips.Count; i++)
                    {
                        var s = hXTips[i];
                        var y = Tip2Z1Tip(s);
                        if (soconDevice != null)
                        {
                            var pos = soconDevice.GetZ(y.AxisId);
                            y.CurPos = pos;
                            y.CurPosUpdatedTime = DateTime.Now;
                            y.IsCurPosUpdated = true;
                        }
                    }
                    return 0;
                }
                catch (Exception)
                {
                    return -1;
                }
            }
        }

        public int GetYPosition(HXTip hXTip)
        {
            lock (YaooUwMnF2)
            {
                try
                {
                    // Same steps as the single-tip Z read, but through Tip2AxisY and GetY.
                    var y = Tip2AxisY(hXTip);
                    if (soconDevice != null)
                    {
                        var pos = soconDevice.GetY(y.AxisId);
                        y.CurPos = pos;
                        y.CurPosUpdatedTime = DateTime.Now;
                        y.IsCurPosUpdated = true;
                    }
                    return 0;
                }
                catch (Exception)
                {
                    return -1;
                }
            }
        }

        /// <summary>
        /// 获取吸头自身的Y坐标（通过驱动类方法获取）
        /// </summary>
        /// <returns></returns>
        public int GetYPosition(List<HXTip> hXTips)
        {
            lock (YaooUwMnF2)
            {
                try
                {
                    for (var i = 0; i < hXTips.Count; i++)
                    {
                        var s = hXTips[i];
                        var y = Tip2AxisY(s);
                        if (soconDevice != null)
                        {
                            var pos = soconDevice.GetY(y.AxisId);
                            y.CurPos = pos;
                            y.CurPosUpdatedTime = DateTime.Now;
                            y.IsCurPosUpdated = true;
                        }
                    }
                    return 0;
                }
                catch (Exception)
                {
                    return -1;
                }
            }
        }

        /// <summary>
        /// Refreshes every Y position, then stores the absolute gap between each pair of
        /// neighbouring tips in SeparationDistance. A gap is written only when it moves by more
        /// than 0.01, and nothing is written if the Y read fails. The loop assumes TipsCollect
        /// holds at least tipsCount tips, in order.
        /// </summary>
        public int GetSDPosition()
        {
            try
            {
                float absPos = 0f;
                // This refresh covers every tip in TipsCollect; with no device object it still
                // returns 0, so the gaps are then built from cached CurPos values.
                int tipZPosInt = GetYPosition(TipsCollect.ToList());
                if (tipZPosInt == 0)
                {
                    for (int i = 0; i < tipsCount - 1; i++)
                    {
                        // Example: Y positions 5.0 and 9.5 give a gap of 4.5; if 4.495 is stored,
                        // the 0.005 change is not above 0.01, so the stored value stays.
                        absPos = Math.Abs(Tip2AxisY(TipsCollect[i]).CurPos - Tip2AxisY(TipsCollect[i + 1]).CurPos);
                        if (Math.Abs(SeparationDistance[i] - absPos) > 0.01f)
                        {
                            SeparationDistance[i] = absPos;
                        }
                    }
                }
                return tipZPosInt;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// 判断
        /// </summary>
        /// <param name="lstTips"></param>
        /// <returns></returns>
        private bool ProhibitDrop(List<HXTip> lstTips)
        {
            // True only when the list covers all tipsCount tips and every one has SideDrop B.
            if (lstTips.Count != tipsCount) return false;
            // With an empty list and tipsCount 0, TrueForAll yields true.
            var result = lstTips.TrueForAll(s => s.SideDrop == (int)enmTipSide.B);
            return result;
        }

        private HXAxis Tip2AxisY(HXTip hXTip)
        {
            // Takes the tip's Y axis (its channel's id + 10). First throws if there is no match.
            var x = AxisCollect.First(s => s.AxisId == SeparationAxisNo(hXTip));
            return x;
        }

        private HXAxis Tip2Z1Tip(HXTip hXTip)
        {
            // Takes the tip's Z axis (its channel's id + 20). First throws if there is no match.
            var x = AxisCollect.First(s => s.AxisId == OtherAxisNo(hXTip));
            return x;
        }

        private float C2Speed80(HXAxis axis,int percent=100)
        {
            // GlobalSpeed and percent are both read as percentages of MaxSpeed: GlobalSpeed 50,
            // MaxSpeed 200 and percent 40 give 0.5 × 200 × 0.4 = 40.
            return global::DriverLibrary.DeviceBase.GlobalSpeed * 0.01f * axis.MoveParam.MaxSpeed * percent * 0.01f;
        }

        /// <summary>
        /// y轴归零
        /// </summary>
        /// <param name="hXTip"></param>
        /// <returns></returns>
        public override int HomeY(HXTip hXTip)
        {
            if (!_connected) return -1;
            IsRunning = true;
            HXAxis axis = Tip2AxisY(hXTip);
            StringBuilder ret = new StringBuilder();
            // Homing runs at HomeVm with HomeVm / 5 as the second speed; the remaining arguments
            // are fixed.
            ret.Append(soconDevice?.InitY(axis.AxisId, axis.HomeParam.HomeVm, axis.HomeParam.HomeVm / 5, 30000f, 100, 40, axis.InvertStep, false, 60, true, false, 64));
            // The wait uses the axis id plus 10, while InitY takes the axis id itself.
            ret.Append(soconDevice?.WaitActionDone(axis.AxisId + 10, 10000));
            // CurPos is set to 0 whether or not the controller reported text; any text makes the
            // result -1, not the 1 that Stop returns.
            axis.CurPos = 0f;
            IsRunning = false;
            LogHelperRecord("复位", ret.ToString());
            return string.IsNullOrEmpty(ret.ToString()) ? 0 : -1;
        }

        /// <summary>
        /// 多孔归零Y轴
        /// </summary>
        /// <param name="hXTips"></param>
        /// <returns></returns>
        public override int HomeY(List<HXTip> hXTips)
        {
            if (!_connected) return -1;
            IsRunning = true;
            StringBuilder ret = new StringBuilder();
            // Sorting produces a new list, so the caller's order is untouched; homing commands go
            // out from the highest TipIndex down.
            hXTips = hXTips.OrderByDescending(s => s.TipIndex).ToList();

            HXTip s;
            for (int i = 0; i < hXTips.Count; i++)
            {
                s = hXTips[i];
                HXAxis axis = Tip2AxisY(s);
                // There is no wait between commands, so all the Y axes home at once and are
                // awaited together below under one 10 s limit.
                ret.Append(soconDevice?.InitY(axis.AxisId, axis.HomeParam.HomeVm, axis.HomeParam.HomeVm / 5, 30000f, 100, 40, axis.InvertStep, false, 60, true, false, 64));
                axis.CurPos = 0f;
            }
            ret.Append(soconDevice?.WaitActionDone(hXTips.Select(t => Tip2AxisY(t).AxisId + 10).ToList(), 10000));
            IsRunning = false;
            LogHelperRecord("复位", ret.ToString());
            return string.IsNullOrEmpty(ret.ToString()) ? 0 : -1;
        }

        public override int MoveAbsY(HXTip hXTip, float position, int speedRatio = 100)
        {
            if (!_connected) return -1;
            IsRunning = true;
            StringBuilder ret = new StringBuilder();
            HXAxis axis = Tip2AxisY(hXTip);
            if (speedRatio <= 0)
            {
                // A zero or negative ratio falls back to 20 percent.
                speedRatio = 20;
            }
            float speed = C2Speed80(axis, speedRatio);
            ret.Append(soconDevice?.MoveTo(axis.AxisId, position, speed));
            // The timeout is twice the expected travel time in ms, at least 10 s: from CurPos 0 to
            // 300 at speed 40 gives 300 / 40 × 1000 × 2 = 15000 ms; the start point is the cached
            // CurPos, not a fresh read.
            int timeout = Math.Max((int)(Math.Abs(axis.CurPos - position) / speed * 1000 * 2), 10000);
            ret.Append(soconDevice?.WaitActionDone(axis.AxisId + 10, timeout));
            // CurPos takes the target even when the move or the wait reported text, so later
            // timeouts and gap reads start from it.
            axis.CurPos = position;
            IsRunning = false;
            LogHelperRecord("MoveY", ret.ToString());
            return string.IsNullOrEmpty(ret.ToString()) ? 0 : -1;
        }
    }
}
