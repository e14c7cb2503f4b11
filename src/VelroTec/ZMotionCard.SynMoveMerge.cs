/*
 * Drives a ZMotion controller through multi-axis pressing sequences in which each axis, on
 * reaching a trigger point, sets off a relative move of the next axis, plus corner-blending
 * settings. Both MoveASynmoveAsync overloads enable merging, set speeds, queue absolute moves and
 * triggered moves through the zmcaux library, and then poll each next axis until it has moved and
 * stopped. The shared IsStop flag is checked during that polling so another thread can end a
 * sequence early. The first axis is sent to axisPosTarget[0] before the loop, and the last axis is
 * sent to its safe position after it.
 */
using DriverLibrary;
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using static cszmcaux.zmcaux;

namespace DriverManager.VelroTec
{
    public partial class ZMotionCard : CardBase
    {
        /// <summary>
        /// 封装ZAux_Direct_MoveASynmove函数，异步电子点触发双轴多点运动
        /// </summary> 
        /// <param name="axises">双轴组合</param>
        /// <param name="axisPosCurrent">当前位置列表</param>
        /// <param name="axisPosTrigger">拐点触发阀值列表</param>
        /// <param name="axisPosTarget">目标位置列表</param>
        /// <param name="axisPosSafe">安全位置列表</param>
        /// <param name="speedRatio">轴速度比率列表</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int MoveASynmoveAsync(HXAxis[] axises, float[] axisPosCurrent, float[] axisPosTrigger, float[] axisPosTarget, float[] axisPosSafe, int[] speedRatio)
        {
            // ret adds up the return codes of the controller calls; the caller gets that sum, or
            // -1 for an early exit.
            int ret = 0;

            float lastAxisPos = 0;
            float speed;

            // With no open controller handle, nothing is sent.
            if (g_handle == IntPtr.Zero)
                return -1;

            // Only the position arrays are compared; speedRatio needs at least two entries, and
            // axises at least one.
            if ((axises.Length != axisPosCurrent.Length)
                || (axisPosCurrent.Length != axisPosTrigger.Length)
                || (axisPosTrigger.Length != axisPosTarget.Length)
                || (axisPosTarget.Length != axisPosSafe.Length))
                return -1;

            // IsStop is cleared here, so a stop request made before the call has no effect on it.
            IsRunning = true;
            IsStop = false;
            ret = 0;
            lastAxisPos = -1;

            #region 设置qpl

            // Merging lets the buffered moves of one axis blend without a stop between them. Every
            // axis starts at the speed derived from its configured max speed and speedRatio[0].
            for (int i = 0; i < axises.Length; ++i)
            {
                SetMerge(axises[i], true);
                speed = GetConfigValue(axises[i].MoveParam.MaxSpeed, speedRatio[0]);
                ret += SetVelocity(axises[i], speed, 0, 0);
            }

            #endregion

            // The first axis goes to its own target before any trigger is armed.
            ret += ZAux_Direct_MoveAbsSp(g_handle, 1, new int[] { Get_AxisId(axises[0]) }, new float[] { axisPosTarget[0] });

            // Each pass handles one pair: axis i presses, and axis i+1 is the axis it triggers.
            for (int i = 0; i < axises.Length - 1; ++i)
            {
                // This reading is the baseline the wait loop compares against to see that axis i+1
                // has started.
                lastAxisPos = GetAxisPosition(axises[i + 1]);
                axises[i + 1].Status.axisIsOnTrigger = false;

                #region 转成zmc的最高速度单位
                // Pressing moves use speedRatio[1] instead of the setup ratio.
                speed = GetConfigValue(axises[i].MoveParam.MaxSpeed, speedRatio[1]);
                #endregion

                ret += SetVelocity(axises[i], speed, 1000, 1000);

                #region 压下主轴
                // Axis i is queued to the trigger position, the triggered move of axis i+1 is
                // queued after it in the same buffer, and then axis i is queued to its safe
                // position. With current 10 and target 25, axis i+1 moves by 15.
                ret += ZAux_Direct_MoveAbsSp(g_handle, 1, new int[] { Get_AxisId(axises[i]) }, new float[] { axisPosTrigger[i] });
                #endregion

                //运行后面的从轴到目标点
                ret += ZAux_Direct_MoveASynmove(g_handle, (uint)Get_AxisId(axises[i]), (uint)Get_AxisId(axises[i + 1]), (axisPosTarget[i + 1] - axisPosCurrent[i + 1]), 1);

                #region 运动到安全位置
                ret += ZAux_Direct_MoveAbsSp(g_handle, 1, new int[] { Get_AxisId(axises[i]) }, new float[] { axisPosSafe[i] });
                #endregion

                //等待从轴运动完成
                while ((!IsAxisMoving(axises[i + 1]) && Math.Abs(lastAxisPos - GetAxisPosition(axises[i + 1])) < 0.01)
                    || !IsAxisDone(axises[i + 1]))
                {
                    // The surrounding loop runs while axis i+1 is still at its baseline (within
                    // 0.01) and not moving, or while it is moving. It ends only once that axis has
                    // left its baseline and stopped, checking every 100 ms. A stop request clears
                    // the flag and returns -1 at once.
                    if (IsStop)
                    {
                        IsStop = false;
                        return -1;
                    }
                    Thread.Sleep(100);
                }
            }

            //最后一个轴回安全位置
            speed = GetConfigValue(axises[axises.Length - 1].MoveParam.MaxSpeed, speedRatio[1]);
            // Only the last axis has no follower, so it gets no trigger move, only the return to
            // safe.
            ret += SetVelocity(axises[axises.Length - 1], speed, 1000, 1000);
            ret += ZAux_Direct_MoveAbsSp(g_handle, 1, new int[] { Get_AxisId(axises[axises.Length - 1]) }, new float[] { axisPosSafe[axises.Length - 1] });

            // Merging is switched off again, but only on the paths that reach this point.
            for (int i = 0; i < axises.Length; ++i)
            {
                SetMerge(axises[i], false);
            }

            return ret;
        }

        /// <summary>
        /// 封装ZAux_Direct_MoveASynmove函数，异步电子点触发多点运动，并按偏移量联动X、Y轴
        /// </summary> 
        /// <param name="axisX">X轴</param>
        /// <param name="axisY">Y轴</param>
        /// <param name="axises">轴组合</param>
        /// <param name="axisPosCurrent">当前位置列表</param>
        /// <param name="axisPosTrigger">拐点触发阀值列表</param>
        /// <param name="axisPosTarget">目标位置列表</param>
        /// <param name="axisPosSafe">安全位置列表</param>
        /// <param name="speedRatio">轴速度比率列表</param>
        /// <param name="posOffset">各点偏移列表</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int MoveASynmoveAsync(HXAxis axisX, HXAxis axisY, HXAxis[] axises, float[] axisPosCurrent, float[] axisPosTrigger, float[] axisPosTarget, float[] axisPosSafe, int[] speedRatio, Point3D[] posOffset)
        {
            int ret = 0;
            float speed;

            float lastAxisPos = 0;
            float ox = 0;
            float oy = 0;
            float dx = 0;
            float dy = 0;

            if (g_handle == IntPtr.Zero)
                return -1;

            if ((axises.Length != axisPosCurrent.Length)
                || (axisPosCurrent.Length != axisPosTrigger.Length)
                || (axisPosTrigger.Length != axisPosTarget.Length)
                || (axisPosTarget.Length != axisPosSafe.Length))
                return -1;

            IsRunning = true;
            IsStop = false;

            #region 联动准备
            ret = 0;
            lastAxisPos = -1;
            // ox and oy hold the XY offset already applied. They start at point 0, so the first
            // shift is relative to it.
            ox = posOffset[0].X;
            oy = posOffset[0].Y;

            // X and Y join the merged group at setup speed so their triggered shifts blend like
            // the other axes.
            ret += SetMerge(axisX, true);
            ret += SetMerge(axisY, true);

            speed = GetConfigValue(axisX.MoveParam.MaxSpeed, speedRatio[0]);
            ret += SetVelocity(axisX, speed, 0, 0);
            speed = GetConfigValue(axisY.MoveParam.MaxSpeed, speedRatio[0]);
            ret += SetVelocity(axisY, speed, 0, 0);

            for (int i = 0; i < axises.Length; ++i)
            {
                ret += SetMerge(axises[i], true);
                speed = GetConfigValue(axises[i].MoveParam.MaxSpeed, speedRatio[0]);
                ret += SetVelocity(axises[i], speed, 0, 0);
            }
            #endregion

            // posOffset must have an entry for each axis, because index i+1 runs up to the last
            // axis.
            ret += ZAux_Direct_MoveAbsSp(g_handle, 1, new int[] { Get_AxisId(axises[0]) }, new float[] { axisPosTarget[0] });

            #region 压针
            for (int i = 0; i < axises.Length - 1; ++i)
            {
                lastAxisPos = GetAxisPosition(axises[i + 1]);
                axises[i + 1].Status.axisIsOnTrigger = false;

                speed = GetConfigValue(axises[i].MoveParam.MaxSpeed, speedRatio[1]);
                ret += SetVelocity(axises[i], speed, 1000, 1000);

                #region 压下主轴
                // Each shift of X and Y is queued in the buffer of axis i, like the move of the
                // next axis, so all of them start from the same trigger point.
                ret += ZAux_Direct_MoveAbsSp(g_handle, 1, new int[] { Get_AxisId(axises[i]) }, new float[] { axisPosTrigger[i] });
                #endregion

                #region XY偏移
                // Offset differences turn into relative moves. With X offsets 0, 2.5 and 5, X
                // moves 2.5 at each of the two triggers.
                dx = posOffset[i + 1].X - ox;
                // A zero difference queues no move for that axis.
                if (dx != 0)
                {
                    ret += ZAux_Direct_MoveASynmove(g_handle, (uint)Get_AxisId(axises[i]), (uint)Get_AxisId(axisX), dx, 1);
                }

                dy = posOffset[i + 1].Y - oy;
                if (dy != 0)
                {
                    ret += ZAux_Direct_MoveASynmove(g_handle, (uint)Get_AxisId(axises[i]), (uint)Get_AxisId(axisY), dy, 1);
                }
                #endregion

                //运行后面的从轴到目标点
                ret += ZAux_Direct_MoveASynmove(g_handle, (uint)Get_AxisId(axises[i]), (uint)Get_AxisId(axises[i + 1]), (axisPosTarget[i + 1] - axisPosCurrent[i + 1]), 1);

                #region 运动到安全位置
                ret += ZAux_Direct_MoveAbsSp(g_handle, 1, new int[] { Get_AxisId(axises[i]) }, new float[] { axisPosSafe[i] });
                #endregion

                // The baseline advances to this point's offset, so the next difference is measured
                // from here.
                ox = posOffset[i + 1].X;
                oy = posOffset[i + 1].Y;

                //等待从轴运动完成
                while ((!IsAxisMoving(axises[i + 1]) && Math.Abs(lastAxisPos - GetAxisPosition(axises[i + 1])) < 0.01)
                    || !IsAxisDone(axises[i + 1]))
                {
                    // An early return here leaves merging enabled on every axis of this call.
                    if (IsStop)
                    {
                        IsStop = false;
                        return -1;
                    }
                    Thread.Sleep(100);
                }
            }
            #endregion

            #region 回安全位置
            //最后一个轴回安全位置
            speed = GetConfigValue(axises[axises.Length - 1].MoveParam.MaxSpeed, speedRatio[1]);
            ret += SetVelocity(axises[axises.Length - 1], speed, 1000, 1000);
            ret += ZAux_Direct_MoveAbsSp(g_handle, 1, new int[] { Get_AxisId(axises[axises.Length - 1]) }, new float[] { axisPosSafe[axises.Length - 1] });
            #endregion

            // Unlike the other axes, the results for X and Y are added to ret.
            ret += SetMerge(axisX, false);
            ret += SetMerge(axisY, false);
            for (int i = 0; i < axises.Length; ++i)
            {
                SetMerge(axises[i], false);
            }

            return ret;
        }

        /// <summary>
        /// 配置拐角减速相关参数
        /// </summary> 
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int SetMergeParam(HXAxis axis, int cornerMode = 42, int lspeedRatio = 50, float decelAngle = 15, int stopAngle = 45, float fullSpRadius = 1, float zsmooth = 1)
        {
            int ret = 0;

            if (g_handle == IntPtr.Zero)
                return -1;

            #region 
            // The bits of cornerMode pick which of the later settings are written. The default 42
            // is 2 + 8 + 32, so all three groups are set.
            ret += ZAux_Direct_SetCornerMode(g_handle, Get_AxisId(axis), cornerMode);
            if ((cornerMode & 2) > 0)
            {
                // Degrees are converted to radians with 3.14 for pi, so 15 gives about 0.2617 and
                // 45 about 0.785.
                ret += ZAux_Direct_SetDecelAngle(g_handle, Get_AxisId(axis), decelAngle * 3.14f / 180.0f);
                ret += ZAux_Direct_SetStopAngle(g_handle, Get_AxisId(axis), stopAngle * 3.14f / 180.0f);
            }
            if ((cornerMode & 8) > 0)
                ret += ZAux_Direct_SetFullSpRadius(g_handle, Get_AxisId(axis), fullSpRadius);
            if ((cornerMode & 32) > 0)
                ret += ZAux_Direct_SetZsmooth(g_handle, Get_AxisId(axis), zsmooth);
            #endregion

            return ret;
        }

        /// <summary>
        /// 封装ZAux_Direct_SetMerge函数，设置参数是否有效
        /// </summary> 
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int SetMerge(HXAxis axis, bool status)
        {
            int ret = 0;

            if (g_handle == IntPtr.Zero)
                return -1;

            #region 
            // true maps to 1 and false to 0; the library's own return code is passed back.
            ret = ZAux_Direct_SetMerge(g_handle, Get_AxisId(axis), status ? 1 : 0);
            #endregion

            return ret;
        }

        /// <summary>
        /// Reads the feedback position of the axis.
        /// </summary>
        private float GetAxisPosition(HXAxis axis)
        {
            // The return of GetPosition is ignored; the value is read from axis.Position, which
            // that call is expected to refresh.
            GetPosition(axis);
            return axis.Position;
        }

        private bool IsAxisMoving(HXAxis axis)
        {
            // A status read that does not return 0 counts as not moving.
            return GetAxisStatus(axis) == 0 && axis.Status.IsMoving;
        }

        private bool IsAxisDone(HXAxis axis)
        {
            // Because this is the plain negation, a failed status read counts as done.
            return !IsAxisMoving(axis);
        }
    }
}
