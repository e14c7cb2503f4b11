/*
 * Drives the Y and Z axes of a multi-tip head through soconDevice: absolute moves, homing, stops
 * and tip pickup. Most methods follow one pattern: return -1 if not connected, set IsRunning,
 * issue one device command per axis (or one shared command), wait on the device ids, clear
 * IsRunning and return 0 only when no device call produced text. Device ids are Multid plus 10 for
 * Y and Multid plus 20 for Z. The cached HXAxis.CurPos is updated after moves and homing, and the
 * Z moves use it to size their wait timeouts. If soconDevice is null, every ?. call yields null,
 * Append adds nothing and the method reports success.
 */
using DriverLibrary;
using SOCON.API;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace DriverManager.HXTip_SOCON_SCM4
{
    public partial class SOCONMATips : TipsBase
    {
        #region 全部移动

        /// <summary>
        /// Y轴移动
        /// </summary>
        /// <param name="hXTips">轴列表</param>
        /// <param name="positionArray">位置数组，长度要和轴列表长度对应，表示每个轴需要移动到的绝对坐标</param>
        /// <param name="speedRatio">速度比</param>
        /// <returns></returns>
        public override int MoveAbsY(List<HXTip> hXTips, float[] positionArray, int speedRatio = 100)
        {
            // Returning here, before IsRunning is set, leaves all state untouched when the device
            // is not connected.
            if (!_connected)
                return -1;

            IsRunning = true;

            StringBuilder returnStr = new StringBuilder();
            // A ratio of 0 or below falls back to 20; positive values go on to C2Speed80
            // unchanged.
            if (speedRatio <= 0) speedRatio = 20;

            // positionArray is indexed with the same i, so it must be at least as long as hXTips
            // or an IndexOutOfRangeException is thrown.
            for (int i = 0; i < hXTips.Count; i++)
            {
                HXTip tip = hXTips[i];
                HXAxis axis = Tip2AxisY(tip);
                float speed = C2Speed80(axis, speedRatio);
                // There is no wait between the per-axis commands; a single wait after the loop
                // covers every axis.
                returnStr.Append(soconDevice?.MoveY(axis.AxisId, positionArray[i], speed));
                // CurPos is set to the target before the wait and whether or not a device call
                // reports text.
                axis.CurPos = positionArray[i];
            }
            // The wait uses the Y ids (Multid plus 10), as the Y stop methods do.
            returnStr.Append(soconDevice?.WaitActionDone(hXTips.Select(p => (int)p.Multid + 10).ToList(), 10000));
            IsRunning = false;

            LogHelper.Debug(HXTipParam.CMD_MOVE_Y + ":" + returnStr.ToString());
            // Any text collected from a move or the wait counts as failure and gives -1.
            return string.IsNullOrEmpty(returnStr.ToString()) ? 0 : -1;
        }

        /// <summary>
        /// Y轴相对移动
        /// </summary>
        /// <param name="hXTip">移取枪头的轴对象</param>
        /// <param name="distance">相对正负距离</param>
        /// <param name="speedRatio">速度比</param>
        public override int MoveRelativeY(HXTip hXTip, float distance, int speedRatio = 100)
        {
            return -1;
        }

        /// <summary>
        /// Y轴相对移动
        /// </summary>
        /// <param name="hXTips">枪头列表</param>
        /// <param name="distanceArray">距离数组</param>
        /// <param name="speedRatio">速度比</param>
        public override int MoveRelativeY(List<HXTip> hXTips, float[] distanceArray, int speedRatio = 100)
        {
            return -1;
        }

        /// <summary>
        /// 原点复位（相对原点）
        /// </summary>
        /// <param name="hXTip">移取枪头的轴对象</param>
        public override int HomeZ(HXTip hXTip)
        {
            if (!_connected)
                return -1;

            IsRunning = true;
            HXAxis axis = Tip2Z1Tip(hXTip);
            StringBuilder returnStr = new StringBuilder();
            // The single-tip homing passes true in the third boolean slot, where the list version
            // passes false. The second speed is 0.6 times HomeVm, so a HomeVm of 50 gives 30.
            returnStr.Append(soconDevice?.InitZ(axis.AxisId, axis.HomeParam.HomeVm, axis.HomeParam.HomeVm * 0.6f, 30000f, 100, 40, axis.InvertStep, false, true, false, 64));
            // Waits on the Z device id of this tip for up to 10000 ms.
            returnStr.Append(soconDevice?.WaitActionDone((int)hXTip.Multid + 20, 10000));
            // After homing, the cached position is taken to be the zero point.
            axis.CurPos = 0f;
            IsRunning = false;

            LogHelper.Debug(HXTipParam.CMD_HOME_Z + ":" + returnStr.ToString());
            return string.IsNullOrEmpty(returnStr.ToString()) ? 0 : -1;
        }

        /// <summary>
        /// 原点复位（相对原点）
        /// </summary>
        /// <param name="hXTips">枪头列表</param>
        public override int HomeZ(List<HXTip> hXTips)
        {
            if (!_connected)
                return -1;

            IsRunning = true;
            StringBuilder returnStr = new StringBuilder();

            for (int i = 0; i < hXTips.Count; i++)
            {
                HXTip tip = hXTips[i];
                HXAxis axis = Tip2Z1Tip(tip);
                // Each axis is started here without waiting. The single WaitActionDone after the
                // loop then covers all of them together.
                returnStr.Append(soconDevice?.InitZ(axis.AxisId, axis.HomeParam.HomeVm, axis.HomeParam.HomeVm * 0.6f, 30000f, 100, 40, axis.InvertStep, false, false, false, 64));
                axis.CurPos = 0f;
            }
            returnStr.Append(soconDevice?.WaitActionDone(hXTips.Select(p => (int)p.Multid + 20).ToList(), 10000));
            IsRunning = false;

            LogHelper.Debug(HXTipParam.CMD_HOME_Z + ":" + returnStr.ToString());
            return string.IsNullOrEmpty(returnStr.ToString()) ? 0 : -1;
        }

        /// <summary>
        /// Z轴移动
        /// </summary>
        /// <param name="hXTip">移取枪头的轴对象</param>
        /// <param name="position">绝对坐标</param>
        /// <param name="speedRatio">速度比</param>
        public override int MoveAbsZ(HXTip hXTip, float position, int speedRatio = 100)
        {
            if (!_connected)
                return -1;

            IsRunning = true;
            StringBuilder returnStr = new StringBuilder();
            HXAxis axis = Tip2Z1Tip(hXTip);
            if (speedRatio <= 0) speedRatio = 20;
            float speed = C2Speed80(axis, speedRatio);
            returnStr.Append(soconDevice?.MoveZ(axis.AxisId, position, speed, true, false));
            // The timeout is twice the expected travel time in ms, with a floor of 10000. For
            // example, CurPos 0, target 100 and speed 5 give 100 / 5 * 2000 = 40000 ms. At speed
            // 50 the result would be 4000, so the floor of 10000 is used. The estimate is only as
            // good as the cached CurPos.
            int timeout = Math.Max((int)(Math.Abs(axis.CurPos - position) / speed * 2000f), 10000);
            returnStr.Append(soconDevice?.WaitActionDone((int)hXTip.Multid + 20, timeout));
            // Unlike the list overload, this sets CurPos even when the device returned text.
            axis.CurPos = position;
            IsRunning = false;

            LogHelper.Debug(HXTipParam.CMD_MOVE_Z + ":" + returnStr.ToString());
            return string.IsNullOrEmpty(returnStr.ToString()) ? 0 : -1;
        }

        /// <summary>
        /// Z轴移动
        /// </summary>
        /// <param name="hXTips">轴列表</param>
        /// <param name="positionArray">位置数组，长度要和轴列表长度对应，表示每个轴需要移动到的绝对坐标</param>
        /// <param name="speedRatio">速度比</param>
        public override int MoveAbsZ(List<HXTip> hXTips, float[] positionArray, int speedRatio = 100)
        {
            if (!_connected)
                return -1;

            IsRunning = true;

            StringBuilder returnStr = new StringBuilder();
            if (speedRatio <= 0) speedRatio = 20;
            int timeout = 10000;

            // When IsAllTips is true and every target is equal (for example {30, 30, 30, 30}), one
            // MoveZByMult command replaces the per-axis commands. Its speed and timeout come from
            // the first tip's axis alone. The && is evaluated left to right, so Min and Max run
            // only after IsAllTips returns true.
            if (IsAllTips(hXTips) && positionArray.Min() == positionArray.Max())
            {
                HXAxis axis = Tip2Z1Tip(hXTips[0]);
                float speed = C2Speed80(axis, speedRatio);
                returnStr.Append(soconDevice?.MoveZByMult(positionArray[0], speed));
                timeout = Math.Max((int)(Math.Abs(axis.CurPos - positionArray[0]) / speed * 2000f), 10000);
            }
            else
            {
                for (int i = 0; i < hXTips.Count; i++)
                {
                    HXTip tip = hXTips[i];
                    HXAxis axis = Tip2Z1Tip(tip);
                    float speed = C2Speed80(axis, speedRatio);
                    returnStr.Append(soconDevice?.MoveZ(axis.AxisId, positionArray[i], speed, true, false));
                    // The timeout starts at 10000 and grows to the longest axis estimate. With two
                    // axes needing 6000 and 24000 ms, the wait is 24000 ms.
                    timeout = Math.Max((int)(Math.Abs(axis.CurPos - positionArray[i]) / speed * 2000f), timeout);
                }
            }
            returnStr.Append(soconDevice?.WaitActionDone(hXTips.Select(p => (int)p.Multid + 20).ToList(), timeout));

            // Cached positions change only when neither the commands nor the wait produced any
            // text.
            if (returnStr.Length == 0)
            {
                for (int i = 0; i < hXTips.Count; i++)
                    Tip2Z1Tip(hXTips[i]).CurPos = positionArray[i];
            }
            IsRunning = false;

            LogHelper.Debug(HXTipParam.CMD_MOVE_Z + ":" + returnStr.ToString());
            return string.IsNullOrEmpty(returnStr.ToString()) ? 0 : -1;
        }

        /// <summary>
        /// Z轴相对移动
        /// </summary>
        /// <param name="hXTip">移取枪头的轴对象</param>
        /// <param name="distance">相对正负距离</param>
        /// <param name="speedRatio">速度比</param>
        public override int MoveRelativeZ(HXTip hXTip, float distance, int speedRatio = 100)
        {
            return -1;
        }

        /// <summary>
        /// Z轴相对移动
        /// </summary>
        /// <param name="hXTips">枪头列表</param>
        /// <param name="distanceArray">距离数组</param>
        /// <param name="speedRatio">速度比</param>
        public override int MoveRelativeZ(List<HXTip> hXTips, float[] distanceArray, int speedRatio = 100)
        {
            return -1;
        }

        /// <summary>
        /// Y轴停止
        /// </summary>
        /// <param name="hXTip">移取枪头的轴对象</param>
        public override int StopMoveY(HXTip hXTip)
        {
            if (!_connected)
                return -1;

            IsRunning = true;
            StringBuilder returnStr = new StringBuilder();
            // Y device ids are Multid plus 10; the same id is used for both the stop and the wait.
            int axisId = (int)hXTip.Multid + 10;
            returnStr.Append(soconDevice?.Stop(axisId));
            returnStr.Append(soconDevice?.WaitActionDone(axisId, 10000));
            // The position is read back after the wait, so it is taken once the axis has come to
            // rest.
            GetYPosition(hXTip);
            IsRunning = false;

            LogHelper.Debug(HXTipParam.CMD_STOP_Y + ":" + returnStr.ToString());
            // The stop methods return 1 when the device reports text; -1 is kept for the
            // not-connected case.
            return string.IsNullOrEmpty(returnStr.ToString()) ? 0 : 1;
        }

        /// <summary>
        /// Y轴停止
        /// </summary>
        /// <param name="hXTips">枪头列表</param>
        public override int StopMoveY(List<HXTip> hXTips)
        {
            if (!_connected)
                return -1;

            IsRunning = true;
            StringBuilder returnStr = new StringBuilder();
            // A single Stop call receives the whole id list instead of one call per tip.
            List<int> axisIds = hXTips.Select(p => (int)p.Multid + 10).ToList();
            returnStr.Append(soconDevice?.Stop(axisIds));
            returnStr.Append(soconDevice?.WaitActionDone(axisIds, 10000));
            // Each tip's Y position is read back one after another, after the group wait.
            hXTips.ForEach(p => GetYPosition(p));
            IsRunning = false;

            LogHelper.Debug(HXTipParam.CMD_STOP_Y + ":" + returnStr.ToString());
            return string.IsNullOrEmpty(returnStr.ToString()) ? 0 : 1;
        }

        /// <summary>
        /// Z轴停止
        /// </summary>
        /// <param name="hXTip">移取枪头的轴对象</param>
        public override int StopMoveZ(HXTip hXTip)
        {
            if (!_connected)
                return -1;

            IsRunning = true;
            StringBuilder returnStr = new StringBuilder();
            // Z device ids are Multid plus 20, matching the ids the Z moves and homing wait on.
            int axisId = (int)hXTip.Multid + 20;
            returnStr.Append(soconDevice?.Stop(axisId));
            returnStr.Append(soconDevice?.WaitActionDone(axisId, 10000));
            // The Z position is read back only after the wait has returned.
            GetZPosition(hXTip);
            IsRunning = false;

            LogHelper.Debug(HXTipParam.CMD_STOP_Z + ":" + returnStr.ToString());
            return string.IsNullOrEmpty(returnStr.ToString()) ? 0 : 1;
        }

        /// <summary>
        /// Z轴停止
        /// </summary>
        /// <param name="hXTips">枪头列表</param>
        public override int StopMoveZ(List<HXTip> hXTips)
        {
            if (!_connected)
                return -1;

            IsRunning = true;
            StringBuilder returnStr = new StringBuilder();
            // The whole list of Z ids is stopped in one call and then waited on together.
            List<int> axisIds = hXTips.Select(p => (int)p.Multid + 20).ToList();
            returnStr.Append(soconDevice?.Stop(axisIds));
            returnStr.Append(soconDevice?.WaitActionDone(axisIds, 10000));
            // Each tip's Z position is refreshed after all axes have been waited on.
            hXTips.ForEach(p => GetZPosition(p));
            IsRunning = false;

            LogHelper.Debug(HXTipParam.CMD_STOP_Z + ":" + returnStr.ToString());
            return string.IsNullOrEmpty(returnStr.ToString()) ? 0 : 1;
        }

        /// <summary>
        /// 取枪头
        /// </summary>
        public override int LoadTip(HXTip hXTip, int speedRatio = 100, int speedRatio2 = 100, int powerRatio = 80, float safePos = 0f)
        {
            return -1;
        }

        /// <summary>
        /// 取枪头
        /// </summary>
        public override int LoadTip(List<HXTip> hXTips, int speedRatio = 100, int speedRatio2 = 100, int powerRatio = 80, float safePos = 0f)
        {
            return -1;
        }

        /// <summary>
        /// 取枪头
        /// </summary>
        /// <param name="hXTips">枪头列表</param>
        /// <param name="positionArray">取枪头位置数组</param>
        /// <param name="speedRatio">速度比</param>
        /// <param name="speedRatio2">速度比2</param>
        /// <param name="safePos">安全距离</param>
        public override int LoadTip(List<HXTip> hXTips, float[] positionArray, int speedRatio = 100, int speedRatio2 = 100, float safePos = 0f)
        {
            if (!_connected)
                return -1;

            IsRunning = true;
            StringBuilder returnStr = new StringBuilder();

            for (int i = 0; i < hXTips.Count; i++)
            {
                HXAxis axis = Tip2Z1Tip(hXTips[i]);
                // Only a ratio of exactly 0 is replaced, here by mTCUzhPomo, and the replacement
                // then stays in speedRatio for the rest of the loop.
                if (speedRatio == 0) speedRatio = mTCUzhPomo;
                float speed = C2Speed80(axis, speedRatio);
                // GetDiTi receives the pickup position and that position minus safePos. With a
                // position of 80 and safePos 10 these are 80 and 70.
                returnStr.Append(soconDevice?.GetDiTi(axis.AxisId, positionArray[i], positionArray[i] - safePos, speed, false, false, false, 0));
                // Sleeping for ab8oym35pM between commands staggers the axis starts and blocks the
                // calling thread for each tip.
                Thread.Sleep(ab8oym35pM);
            }
            returnStr.Append(soconDevice?.WaitActionDone(hXTips.Select(p => (int)p.Multid + 20).ToList(), 10000));
            returnStr.Append(soconDevice?.WaitActionDone(hXTips.Select(p => (int)p.Multid + 20).ToList(), 10000));
            // On success each tip's cached Z position becomes safePos itself.
            if (returnStr.Length == 0) hXTips.ForEach(p => Tip2Z1Tip(p).CurPos = safePos);
            IsRunning = false;

            // This overload writes no debug log, and any device text gives 1.
            return string.IsNullOrEmpty(returnStr.ToString()) ? 0 : 1;
        }

        /// <summary>
        /// 间距复位
        /// </summary>
        public override int HomeSeparationDistance()
        {
            // HomeY receives every tip in TipsCollect, ordered from the highest Multid to the
            // lowest. Its result is returned unchanged.
            int result = HomeY(TipsCollect.OrderByDescending(p => (int)p.Multid).ToList());
            return result;
        }

        #endregion
    }
}
