/*
 * Drives the tip module's Y spacing and homing moves through soconDevice, and runs a background
 * status-check thread. Each motion method returns -1 at once if not connected and otherwise marks
 * itself busy. It appends the text returned by every device call to one StringBuilder and treats
 * any non-empty text as failure. It then refreshes cached positions, clears busy, logs the
 * collected text and returns 0 or -1. Spacing results are kept in SeparationDistance, one entry
 * per gap (tipsCount - 1). The two checking methods share isCheckRunning and checkThread.
 */
using DriverLibrary;
using SOCON.API;
using System;
using System.Linq;
using System.Text;
using System.Threading;
// ReSharper disable InconsistentNaming
// ReSharper disable IdentifierTypo

namespace DriverManager.HXTip_SOCON_SCM4
{
    /// <summary>
    /// SOCON M1.5 八轴模组 机械手
    /// </summary>
    public partial class SOCONMATips : TipsBase
    {
        /// <summary>
        /// 所有吸头 统一调到等间距
        /// </summary>
        /// <param name="distance"></param>
        /// <param name="speedRatio"></param>
        /// <returns></returns>
        public override int MoveSeparationDistance(float distance, int speedRatio = 100)
        {
            if (!_connected)
                return -1;

            SetBusy(true);
            var builder = new StringBuilder();
            // The Y axis of the first tip supplies the current position and the speed limits for
            // the whole spacing move.
            var axis = Tip2AxisY(base.TipsCollect[0]);
            // A zero or negative ratio is replaced by 20 rather than rejected.
            if (speedRatio <= 0)
                speedRatio = 20; //保证无人操作时的速度安全

            var maxSpeed = C2Speed80(axis, speedRatio);
            builder.Append(soconDevice?.StartMove(axis.CurPos, maxSpeed, distance));
            // The wait scales with the total span but never drops below 10000; with 8 tips,
            // distance 9 and maxSpeed 100 it is 7 * 9 / 100 * 2000 = 1260, so 10000 is used.
            int timeout = Math.Max((int)((tipsCount - 1) * distance / maxSpeed * 2000f), 10000);
            builder.Append(soconDevice?.WaitActionDone(base.TipsCollect.Select(SeparationAxisNo).ToList(), timeout));
            // On success every gap becomes distance; on any error text the gaps are reset to a
            // zeroed array of the same length.
            if (builder.Length == 0)
                SeparationDistance = Enumerable.Repeat(distance, tipsCount - 1).ToArray();
            else
                SeparationDistance = new float[tipsCount - 1];

            // Y positions are reread for every tip whether the move succeeded or not.
            base.TipsCollect.ToList().ForEach(GetTipYPosition);
            SetBusy(false);
            LogHelperRecord("MoveSeparationDistance", builder.ToString());
            return string.IsNullOrEmpty(builder.ToString()) ? 0 : -1;
        }

        /// <summary>
        /// 软件运算 每个间距
        /// </summary>
        /// <param name="startPos"></param>
        /// <param name="distance"></param>
        /// <param name="speedRatio"></param>
        /// <returns></returns>
        public override int MoveSeparationDistance(float startPos, float[] distance, int speedRatio = 100)
        {
            if (!_connected)
                return -1;

            SetBusy(true);
            var builder = new StringBuilder();
            var axis = Tip2AxisY(base.TipsCollect[0]);
            if (speedRatio <= 0)
                speedRatio = 20; //保证无人操作时的速度安全

            var maxSpeed = C2Speed80(axis, speedRatio);
            //所有间距值相同 就调用硬件计算移动
            if (distance.Min() == distance.Max())
            {
                // When all gaps are equal, the single-value overload is enough.
                builder.Append(soconDevice?.StartMove(startPos, maxSpeed, distance[0]));
            }
            else
            {
                // Unequal gaps are passed to the device as a copy of the caller's array.
                var holeCompensation = new float[distance.Length];
                Array.Copy(distance, holeCompensation, distance.Length);
                builder.Append(soconDevice?.StartMove(startPos, maxSpeed, holeCompensation));
            }

            // The timeout covers travel from the current position to startPos plus the sum of the
            // gaps: CurPos 0, startPos 10 and gaps {9, 9, 10} give 38 / 100 * 2000 = 760, so 10000
            // applies.
            int timeout = Math.Max((int)((Math.Abs(axis.CurPos - startPos) + distance.Sum()) / maxSpeed * 2000f), 10000);
            builder.Append(soconDevice?.WaitActionDone(base.TipsCollect.Select(SeparationAxisNo).ToList(), timeout));
            // Only SeparationDistance.Length values are copied, so distance must hold at least
            // tipsCount - 1 entries or Array.Copy throws.
            if (builder.Length == 0)
                Array.Copy(distance, SeparationDistance, SeparationDistance.Length);
            else
                SeparationDistance = new float[tipsCount - 1];

            base.TipsCollect.ToList().ForEach(GetTipYPosition);
            SetBusy(false);
            LogHelperRecord("MoveSeparationDistance", builder.ToString());
            return string.IsNullOrEmpty(builder.ToString()) ? 0 : -1;
        }

        /// <summary>
        /// 针头模组重写 使所有轴回零
        /// </summary>
        public override int HomeAll()
        {
            if (!_connected)
                return -1;

            SetBusy(true);
            var builder = new StringBuilder();
            var axis1 = Tip2AxisY(base.TipsCollect[0]);
            var axis2 = Tip2Z1Tip(base.TipsCollect[0]);
            // Starts homing the Y axis and the Z axis together, each with its own maximum speed
            // and a fifth of it.
            builder.Append(soconDevice?.StartMove(axis1.MoveParam.MaxSpeed, axis1.MoveParam.MaxSpeed / 5f, 30000f, 120, 60, axis2.MoveParam.MaxSpeed, axis2.MoveParam.MaxSpeed / 5f, 50000f, 150, 20, axis1.AxisId, axis2.AxisId, 1, 1));
            // Main axes and then other axes are each given 10000 to finish before the tips move.
            builder.Append(soconDevice?.WaitActionDone(base.TipsCollect.Select(MainAxisNo).ToList(), 10000));
            builder.Append(soconDevice?.WaitActionDone(base.TipsCollect.Select(OtherAxisNo).ToList(), 10000));
            // Only once the axes have settled are the tips sent to the first tip's HomePosition,
            // followed by the arm move with fixed values.
            builder.Append(soconDevice?.StartMove(base.TipsCollect[0].HomePosition));
            builder.Append(soconDevice?.WaitActionDone(base.TipsCollect.Select(TipAxisNo).ToList(), 10000));
            builder.Append(soconDevice?.StartMove(5000f, 2000f, 300000f, 0f));
            builder.Append(soconDevice?.WaitActionDone(base.TipsCollect.Select(ArmAxisNo).ToList(), 10000));
            if (builder.Length == 0)
            {
                // After a full successful home every gap is set to 9, and all cached positions are
                // reread; on failure the caches are left unchanged.
                SeparationDistance = Enumerable.Repeat(9f, tipsCount - 1).ToArray();
                base.TipsCollect.ToList().ForEach(GetAllPositions);
                base.TipsCollect.ToList().ForEach(GetTipYPosition);
            }

            SetBusy(false);
            LogHelperRecord("HomeAll", builder.ToString());
            return string.IsNullOrEmpty(builder.ToString()) ? 0 : -1;
        }

        ////全轴回零 ARM机械手运动回零
        public override int HomeAllArm()
        {
            if (!_connected)
                return -1;

            SetBusy(true);

            var builder = new StringBuilder();
            var axis1 = Tip2AxisY(base.TipsCollect[0]);
            var axis2 = Tip2Z1Tip(base.TipsCollect[0]);
            // Runs the same first homing stage as HomeAll but skips the tip and arm moves and
            // leaves SeparationDistance untouched.
            builder.Append(soconDevice?.StartMove(axis1.MoveParam.MaxSpeed, axis1.MoveParam.MaxSpeed / 5f, 30000f, 120, 60, axis2.MoveParam.MaxSpeed, axis2.MoveParam.MaxSpeed / 5f, 50000f, 150, 20, axis1.AxisId, axis2.AxisId, 1, 1));
            builder.Append(soconDevice?.WaitActionDone(base.TipsCollect.Select(MainAxisNo).ToList(), 10000));
            builder.Append(soconDevice?.WaitActionDone(base.TipsCollect.Select(OtherAxisNo).ToList(), 10000));

            if (builder.Length == 0)
            {
                base.TipsCollect.ToList().ForEach(GetAllPositions);
                base.TipsCollect.ToList().ForEach(GetTipYPosition);
            }

            SetBusy(false);
            LogHelperRecord("HomeAllArm", builder.ToString());
            return string.IsNullOrEmpty(builder.ToString()) ? 0 : -1;
        }

        /// <summary>
        /// 开始运动状态检测
        /// </summary>
        public void StartCheckAxisStatus()
        {
            // The flag is tested and set under the lock, so two callers cannot both start a
            // checking thread.
            lock (refreshFootDataObjRef)
            {
                if (!isCheckRunning)
                {
                    isCheckRunning = true;
                    // A background thread does not keep the process alive on exit.
                    checkThread = new Thread(new ThreadStart(CheckingNetWorkState))
                    {
                        IsBackground = true
                    };
                    checkThread.Start();
                }
            }
        }

        /// <summary>
        /// 关闭运动状态检测
        /// </summary>
        public void StopCheckTipStatus()
        {
            int time = 0;
            // Clearing the flag first lets CheckingNetWorkState leave on its own before any abort.
            isCheckRunning = false;
            if (checkThread == null)
                return;

            // Polls every 100 ms; after more than 10 polls Abort is called on each further pass
            // until the thread stops.
            while (checkThread.IsAlive)
            {
                Thread.Sleep(100);
                time++;
                if (time > 10)
                    checkThread.Abort();
            }
        }
    }
}
