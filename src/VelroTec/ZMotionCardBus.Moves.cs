/*
 * Sends point-to-point moves and speed settings for a motion card through the zmcaux library,
 * using the card connection held in g_handle. Each move returns -1 at once when g_handle is
 * IntPtr.Zero. Otherwise it sets IsRunning to true and IsStop to false, programs axis speeds, then
 * issues one single-axis command or a Base-plus-Move pair for several axes. The library return
 * codes are added together and handed back, so a result other than 0 means at least one call
 * reported a code. The ratio overloads scale the axis's configured MotionParam values by a
 * percentage through TransformerSpeed before sending them.
 */
using DriverLibrary;
using System;
using System.Linq;
using static cszmcaux.zmcaux;

namespace DriverManager.VelroTec
{
    public partial class ZMotionCardBus : CardBase
    {
        #region 多轴指令
        /// <summary>
        /// 行进中的多轴绝对运动
        /// </summary>
        /// <param name="axises">轴对象</param>
        /// <param name="positionArray">位置数组</param>
        /// <param name="speedRatio">速度比例，默认100</param>
        /// <returns></returns>
        public override int MoveAsync_Line_Abs(HXAxis[] axises, float[] positionArray, int speedRatio = 100)
        {
            if (g_handle == IntPtr.Zero)
            {
                return -1;
            }
            // The running flags are set before any card call, so they stay set even if a later
            // call returns an error code.
            IsRunning = true;
            IsStop = false;
            // Axis ids keep the order of the axises array, so positionArray must list one target
            // per axis in that same order.
            int[] axisArray = axises.Select(axis => { return axis.AxisId; }).ToArray();
            int result = 0;
            foreach (var axis in axises)
            {
                // Every axis gets the same ratio applied to its own configured speed, acceleration
                // and deceleration.
                result += SetVelocity(axis, speedRatio);
            }
            // The base and move codes are added to the sum of the SetVelocity codes, so a
            // speed-setting failure reaches the caller.
            result += ZAux_Direct_Base(g_handle, axisArray.Length, axisArray);
            // 直线插补 进行坐标计算
            result += ZAux_Direct_MoveAbs(g_handle, axisArray.Length, axisArray, positionArray);
            return result;
        }

        /// <summary>
        /// 行进中的多轴相对运动
        /// </summary>
        /// <param name="axises">轴对象</param>
        /// <param name="positionArray">位置数组</param>
        /// <param name="speedRatio">速度比例，默认100</param>
        /// <returns></returns>
        public override int MoveAsync_Line_Relative(HXAxis[] axises, float[] positionArray, int speedRatio = 100)
        {
            if (g_handle == IntPtr.Zero)
            {
                return -1;
            }
            IsRunning = true;
            IsStop = false;
            int[] axisArray = axises.Select(axis => { return axis.AxisId; }).ToArray();
            int result = 0;
            foreach (var axis in axises)
            {
                result += SetVelocity(axis, speedRatio);
            }
            // Base selects the axis group that the following Move command applies to, so it must
            // come first.
            result += ZAux_Direct_Base(g_handle, axisArray.Length, axisArray);
            // Unlike MoveAbs above, Move treats each positionArray entry as a distance from the
            // axis's current position.
            result += ZAux_Direct_Move(g_handle, axisArray.Length, axisArray, positionArray);
            return result;
        }


        /// <summary>
        /// [合成]轴绝对运动(包含缓冲Move 与 BufferMove)
        /// </summary>
        /// <param name="axises">轴对象</param>
        /// <param name="positionArray">位置数组</param>
        /// <returns></returns>
        public override int MergeMoveAsync_Line_Abs(HXAxis[] axises, float[] positionArray)
        {
            if (g_handle == IntPtr.Zero)
            {
                return -1;
            }
            IsRunning = true;
            IsStop = false;
            int[] axisArray = axises.Select(axis => { return axis.AxisId; }).ToArray();
            int result = 0;
            // No SetVelocity call is made here, so the merged move runs with whatever speeds the
            // card already holds for these axes.
            result += ZAux_Direct_Base(g_handle, axisArray.Length, axisArray);

            // 直线插补 进行坐标计算
            result += ZAux_Direct_MoveAbs(g_handle, axisArray.Length, axisArray, positionArray);
            return result;
        }
        #endregion

        #region Jog
        /// <summary>
        /// 连续移动,speedRatio=1-100移动速度与预设执行速度的比例，默认为100
        /// </summary>
        /// <param name="axis"></param>
        /// <param name="speedRatio"></param>
        /// <returns></returns>
        public override int MoveAbsAsync(HXAxis axis, float position, int speedRatio = 100)
        {
            if (g_handle == IntPtr.Zero)
            {
                return -1;
            }
            IsRunning = true;
            IsStop = false;
            int ret = 0;
            // The speed is written before the move is issued, so the move starts with the scaled
            // values.
            ret += SetVelocity(axis, speedRatio);
            ret += ZAux_Direct_Single_MoveAbs(g_handle, axis.AxisId, position);
            return ret;
        }

        /// <summary>
        /// 连续移动(参数为 移动到达的位置 速度 加速度 减速度)
        /// </summary>
        /// <param name="axis"></param>
        /// <param name="position"></param>
        /// <returns></returns>
        public override int MoveAbsAsync(HXAxis axis, float position, float speed, float accel, float decel)
        {
            if (g_handle == IntPtr.Zero)
            {
                return -1;
            }
            IsRunning = true;
            IsStop = false;
            int ret = 0;
            // The explicit speed, acceleration and deceleration are passed through unscaled by any
            // ratio.
            ret += SetVelocity(axis, speed, accel, decel);
            ret += ZAux_Direct_Single_MoveAbs(g_handle, axis.AxisId, position);
            return ret;
        }

        /// <summary>
        /// 连续移动,speedRatio=1-100移动速度与预设执行速度的比例，
        /// 默认为100
        /// </summary>
        /// <param name="axis"></param>
        /// <param name="speedRatio"></param>
        /// <returns></returns>
        public override int MoveRelativeAsync(HXAxis axis, float distance, int speedRatio = 100)
        {
            if (g_handle == IntPtr.Zero)
            {
                return -1;
            }
            IsRunning = true;
            IsStop = false;
            int ret = 0;
            ret += SetVelocity(axis, speedRatio);
            // The distance is relative to where the axis currently is.
            ret += ZAux_Direct_Single_Move(g_handle, axis.AxisId, distance);
            return ret;
        }

        /// <summary>
        /// 连续移动(参数为 移动距离 速度 加速度 减速度)
        /// </summary>
        /// <param name="axis"></param>
        /// <param name="position"></param>
        /// <returns></returns>
        public override int MoveRelativeAsync(HXAxis axis, float distance, float speed, float accel, float decel)
        {
            if (g_handle == IntPtr.Zero)
            {
                return -1;
            }
            IsRunning = true;
            IsStop = false;
            int ret = 0;
            ret += SetVelocity(axis, speed, accel, decel);
            ret += ZAux_Direct_Single_Move(g_handle, axis.AxisId, distance);
            return ret;
        }

        /// <summary>
        /// 直接速度设置
        /// </summary>
        /// <param name="axis"></param>
        /// <param name="speedRatio"></param>
        /// <returns></returns>
        public override int SetVelocity(HXAxis axis, int speedRatio = 100)
        {
            // A ratio of 0 or less skips all speed writes and reports success, so the following
            // move keeps the axis's previous speed settings.
            if (speedRatio <= 0)
            {
                return 0;
            }
            // With Speed 200 and speedRatio 50, the value sent is 200 * 50 * 0.01 = 100; Accel and
            // Decel are scaled the same way.
            float speed = TransformerSpeed(axis.MotionParam.Speed, speedRatio);
            float accel = TransformerSpeed(axis.MotionParam.Accel, speedRatio);
            float decel = TransformerSpeed(axis.MotionParam.Decel, speedRatio);
            int ret = SetVelocity(axis, speed, accel, decel);
            return ret;
        }

        /// <summary>
        /// 直接速度设置
        /// </summary>
        /// <param name="axis"></param>
        /// <param name="speedRatio"></param>
        /// <returns></returns>
        public override int SetVelocitySP(HXAxis axis, int speedRatio = 100)
        {
            // This overload has no check on the ratio, so a ratio of 0 produces zero speeds, and
            // those zeros are still sent to the card.
            float forceSpeed = TransformerSpeed(axis.MotionParam.ForceSpeed, speedRatio);
            float startSpeed = TransformerSpeed(axis.MotionParam.StartSpeed, speedRatio);
            float endSpeed = TransformerSpeed(axis.MotionParam.EndSpeed, speedRatio);
            int ret = SetVelocitySP(axis, forceSpeed, startSpeed, endSpeed);
            return ret;
        }
        /// <summary>
        /// 直接速度设置
        /// </summary>
        /// <param name="axis"></param>
        /// <param name="forceSpeed"></param>
        /// <param name="startSpeed"></param>
        /// <param name="endSpeed"></param>
        /// <returns></returns>
        public override int SetVelocitySP(HXAxis axis, float forceSpeed, float startSpeed, float endSpeed)
        {
            if (g_handle == IntPtr.Zero)
            {
                return -1;
            }
            // DeviceBase.GlobalSpeed is read as a percentage and applied on top of any ratio
            // scaling. For example, ForceSpeed 200 at ratio 50 gives 100, and a GlobalSpeed of 80
            // then gives 80.
            forceSpeed = forceSpeed * (DeviceBase.GlobalSpeed * 0.01f);
            startSpeed = startSpeed * (DeviceBase.GlobalSpeed * 0.01f);
            endSpeed = endSpeed * (DeviceBase.GlobalSpeed * 0.01f);
            // All three writes run even if an earlier one fails, and their codes are summed.
            int ret = ZAux_Direct_SetForceSpeed(g_handle, axis.AxisId, forceSpeed);
            ret += ZAux_Direct_SetStartMoveSpeed(g_handle, axis.AxisId, startSpeed);
            ret += ZAux_Direct_SetEndMoveSpeed(g_handle, axis.AxisId, endSpeed);
            return ret;
        }

        /// <summary>
        /// Cancels motion on one axis. The mode value is passed unchanged to
        /// ZAux_Direct_Single_Cancel, and 2 is used when the caller gives none. IsRunning and
        /// IsStop are left unchanged.
        /// </summary>
        public override int StopJog(HXAxis axis, int mode = 2)
        {
            if (g_handle == IntPtr.Zero)
            {
                return -1;
            }
            int ret = ZAux_Direct_Single_Cancel(g_handle, axis.AxisId, mode);
            return ret;
        }
        #endregion

        /// <summary>
        /// A configured value scaled by a ratio in percent.
        /// </summary>
        private float TransformerSpeed(float value, int ratio)
        {
            // The ratio is in percent, so 100 returns the value unchanged and 50 halves it. Values
            // above 100 scale the value up, because there is no clamp.
            return value * ratio * 0.01f;
        }
    }
}
