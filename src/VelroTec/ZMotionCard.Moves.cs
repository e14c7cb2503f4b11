/*
 * Sends single-axis and multi-axis motion commands to the controller through the zmcaux wrapper,
 * using the handle g_handle held elsewhere in the class. Each public method first checks that
 * handle and returns -1 at once when it is zero. Move methods then set IsRunning true and IsStop
 * false, program speeds by ratio or by explicit values, and send the move. Each call's return code
 * is added into one result, so 0 comes back when every call returned 0. Multi-axis moves translate
 * their axes with Get_AxisId, select the group with ZAux_Direct_Base, and then send the
 * interpolated move to that group.
 */
#define ZMotion_160
#define ECI

using System;
using System.Linq;
using cszmcaux;
using DriverLibrary;
using log4net;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using static DriverLibrary.HXAxis;

namespace DriverManager.VelroTec
{
    public partial class ZMotionCard : CardBase
    {
        #region 速度设置

        /// <summary>
        /// 设置速度模式为单轴投入
        /// </summary>
        /// <param name="forceSpeed"></param>
        /// <param name="startSpeed"></param>
        /// <param name="endSpeed"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int SetVelocitySP(HXAxis axis, float forceSpeed, float startSpeed, float endSpeed)
        {
            int retCOde = 0;
            int rslt_val = 0;
            bool bRet = false;

            // With a zero handle no command can be sent, so -1 returns before any speed is scaled.
            bRet = g_handle == IntPtr.Zero;
            if (bRet)
            {
                rslt_val = -1;
                return rslt_val;
            }

            //速度需要再修正到 倍率
            forceSpeed *= DeviceBase.GlobalSpeed * (float)0.01;
            // Each speed is scaled by DeviceBase.GlobalSpeed, read as a percentage: with
            // GlobalSpeed 50, a startSpeed of 200 becomes 200 * 50 * 0.01 = 100. The force speed
            // on the line above gets the same factor.
            startSpeed *= DeviceBase.GlobalSpeed * (float)0.01;
            endSpeed *= DeviceBase.GlobalSpeed * (float)0.01;

            // The three settings are summed rather than checked one by one. A nonzero result does
            // not show which setting failed, and the later calls are still made after an earlier
            // one fails.
            retCOde = zmcaux.ZAux_Direct_SetForceSpeed(g_handle, Get_AxisId(axis), forceSpeed);
            retCOde += zmcaux.ZAux_Direct_SetStartMoveSpeed(g_handle, Get_AxisId(axis), startSpeed);
            retCOde += zmcaux.ZAux_Direct_SetEndMoveSpeed(g_handle, Get_AxisId(axis), endSpeed);

            rslt_val = retCOde;
            return rslt_val;
        }


        /// <summary>
        /// 停止轴运动。
        /// </summary>
        /// <param name="mode">运动停止模式。0：立即清除规划位置到停止还是继续运动到规划位置 1：立即停止 2：减速到0停止</param>
        /// <returns>函数返回0表示成功，非0表示失败</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int StopJog(HXAxis axis, int mode = 2)
        {
            int retCode = 0;
            int rslt_val = 0;

            bool bRet = false;

            bRet = g_handle == IntPtr.Zero;

            //已初始化时取消轴运动
            if (!bRet)
            {
                // The default mode 2 is used when the caller gives none. IsRunning and IsStop are
                // left as they are by this method.
                retCode = zmcaux.ZAux_Direct_Single_Cancel(g_handle, Get_AxisId(axis), mode);
                return rslt_val = retCode;
            }
            else
            {
                rslt_val = -1;
            }

            return rslt_val;
        }

        #endregion

        #region 绝对运动


        /// <summary>
        /// 指定轴绝对位置运动
        /// </summary>
        /// <param name="position"></param>
        /// <param name="speedRatio"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int MoveAbsAsync(HXAxis axis, float position, int speedRatio = 100)
        {
            int sendCnt = 0;
            bool bRet = false;
            int iRet = 0;

            bRet = g_handle == IntPtr.Zero;
            if (!bRet)
            {
                // The flags are set before the speed and move calls, so they read as running even
                // when those calls return an error code.
                IsRunning = true;
                IsStop = false;
                // SetVelocity's return code starts the sum, and the move is still sent if that
                // code was nonzero.
                sendCnt = SetVelocity(axis, speedRatio);
                // The position is an absolute target in the card's coordinates. The single-axis
                // calls translate the axis through Get_AxisId.
                sendCnt += cszmcaux.zmcaux.ZAux_Direct_Single_MoveAbs(g_handle, Get_AxisId(axis), position);
                iRet = sendCnt;
                return iRet;
            }
            else
            {
                iRet = -1;
            }
            return iRet;
        }


        /// <summary>
        /// 指定轴绝对位置运动
        /// </summary>
        /// <param name="position"></param>
        /// <param name="speed"></param>
        /// <param name="accel"></param>
        /// <param name="decel"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int MoveAbsAsync(HXAxis axis, float position, float speed, float accel, float decel)
        {
            int sendCnt = 0;
            bool bRet = false;
            int iRet = 0;
            bool isNotInitialized = g_handle == IntPtr.Zero;



            if (isNotInitialized)
            {
                iRet = -1;
            }
            else
            {
                IsRunning = true;
                IsStop = false;

                // This overload programs the given speed, accel and decel through the other
                // SetVelocity overload instead of a percentage ratio.
                sendCnt = SetVelocity(axis, speed, accel, decel);

                sendCnt += cszmcaux.zmcaux.ZAux_Direct_Single_MoveAbs(g_handle, Get_AxisId(axis), position);

                iRet = sendCnt;
            }

            return iRet;


        }


        /// <summary>
        /// 指定轴相对位置运动
        /// </summary>
        /// <param name="distance">mm</param>
        /// <param name="speedRatio"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int MoveRelativeAsync(HXAxis axis, float distance, int speedRatio = 100)
        {
            int sendCnt = 0;
            bool bRet = false;
            int iRet = 0;



            bRet = g_handle == IntPtr.Zero;
            if (!bRet)
            {
                IsRunning = true;
                IsStop = false;
                //设置运动速度
                sendCnt = SetVelocity(axis, speedRatio);
                // ZAux_Direct_Single_Move takes a distance from the current position, not a
                // target: a distance of 5 from position 10 ends at 15.
                sendCnt += cszmcaux.zmcaux.ZAux_Direct_Single_Move(g_handle, Get_AxisId(axis), distance);
                iRet = sendCnt;
            }
            else
            {
                iRet = -1;
            }
            return iRet;
        }


        /// <summary>
        /// 指定轴相对位置运动
        /// </summary>
        /// <param name="distance">mm</param>
        /// <param name="speed">mm/s</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int MoveRelativeAsync(HXAxis axis, float distance, float speed, float accel, float decel)
        {
            int sendCnt = 0;
            bool bRet = false;
            int iRet = 0;
            bool isNotInitialized = g_handle == IntPtr.Zero;

            if (isNotInitialized)
            {
                // Returning early gives the same -1 as the branch form used by the ratio overload.
                return -1;
            }

            IsRunning = true;
            IsStop = false;

            sendCnt = SetVelocity(axis, speed, accel, decel);

            sendCnt += cszmcaux.zmcaux.ZAux_Direct_Single_Move(g_handle, Get_AxisId(axis), distance);
            iRet = sendCnt;


            return iRet;
        }

        #endregion

        #region 直线多轴绝对运动
        /// <summary>
        /// 直线轴绝对位置运动
        /// </summary>
        /// <param name="axises"></param>
        /// <param name="positionArray"></param>
        /// <param name="speedRatio"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int MoveAsync_Line_Abs(HXAxis[] axises, float[] positionArray, int speedRatio = 100)
        {
            int[] axismap = null;
            int sendCnt = 0;
            bool bRet = false;
            int iRet = 0;

            bRet = g_handle == IntPtr.Zero;
            if (!bRet)
            {
                IsRunning = true;
                IsStop = false;

                // Axis ids keep the order of axises, and positionArray is read in that same order
                // with one value per axis. For example, axes {X, Y} with {10, 20} send X to 10 and
                // Y to 20. A null axises array makes Select throw ArgumentNullException.
                axismap = axises.Select((val) => { return Get_AxisId(val); }).ToArray();

                sendCnt = 0;
                // Speeds are set on every axis of the group, with each code added to sendCnt,
                // before the group is selected.
                for (int i = 0; i < axises.Length; i++)
                {
                    var axisEnum = axises[i];
                    sendCnt += SetVelocity(axisEnum, speedRatio);
                }

                // ZAux_Direct_Base selects the axis group that the next multi-axis command acts
                // on, so it has to come before ZAux_Direct_MoveAbs. Swapping the two would move
                // whichever group was selected before.
                sendCnt += cszmcaux.zmcaux.ZAux_Direct_Base(g_handle, axismap.Length, axismap);
                sendCnt += cszmcaux.zmcaux.ZAux_Direct_MoveAbs(g_handle, axismap.Length, axismap, positionArray);
                iRet = sendCnt;
                return iRet;
            }
            else
            {
                iRet = -1;
            }
            return iRet;
        }

        /// <summary>
        /// This is the relative counterpart of MoveAsync_Line_Abs. It does the same speed setup and
        /// group selection, then calls ZAux_Direct_Move.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int MoveAsync_Line_Relative(HXAxis[] axises, float[] positionArray, int speedRatio = 100)
        {
            int[] axismap = null;
            int sendCnt = 0;
            bool bRet = false;
            int iRet = 0;
            bool isNotInitialized = false;


            isNotInitialized = g_handle == IntPtr.Zero;
            if (isNotInitialized)
            {
                return -1;
            }

            IsRunning = true;
            IsStop = false;

            axismap = axises.Select((val) =>
             {
                 return Get_AxisId(val);
             }).ToArray();

            sendCnt = 0;
            for (int i = 0; i < axises.Length; i++)
            {
                var axisEnum = axises[i];

                sendCnt += SetVelocity(axisEnum, speedRatio);
            }

            sendCnt += cszmcaux.zmcaux.ZAux_Direct_Base(g_handle, axismap.Length, axismap);
            // ZAux_Direct_Move treats each entry of positionArray as a distance for the matching
            // axis, despite the parameter name.
            sendCnt += cszmcaux.zmcaux.ZAux_Direct_Move(g_handle, axismap.Length, axismap, positionArray);

            iRet = sendCnt;


            return iRet;
        }

        /// <summary>
        /// 多轴绝对位置融合运动
        /// </summary>
        /// <param name="axises"></param>
        /// <param name="positionArray"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int MergeMoveAsync_Line_Abs(HXAxis[] axises, float[] positionArray)
        {
            int[] axismap = null;
            int sendCnt = 0;
            bool bRet = false;
            int iRet = 0;

            bRet = g_handle == IntPtr.Zero;
            if (bRet)
            {

                return -1;
            }

            IsRunning = true;
            IsStop = false;

            axismap = axises.Select((val) =>
            {
                return Get_AxisId(val);
            }).ToArray();
            // No speed is set here, so the move runs with whatever speeds were last programmed on
            // these axes.
            sendCnt = 0;
            sendCnt += cszmcaux.zmcaux.ZAux_Direct_Base(g_handle, axismap.Length, axismap);
            sendCnt += cszmcaux.zmcaux.ZAux_Direct_MoveAbs(g_handle, axismap.Length, axismap, positionArray);

            iRet = sendCnt;
            return iRet;
        }


        /// <summary>
        /// This is an absolute interpolated move driven by the SP speed settings instead of the
        /// ordinary ones.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int MoveAsync_Line_Abs_SP(HXAxis[] axises, float[] positionArray, int speedRatio = 100)
        {
            int[] axismap = null;
            int sendCnt = 0;
            bool bRet = false;
            int iRet = 0;

            bRet = g_handle == IntPtr.Zero;
            if (bRet)
            {

                return -1;
            }

            IsRunning = true;
            IsStop = false;

            axismap = axises.Select((val) =>
            {
                return Get_AxisId(val);
            }).ToArray();

            sendCnt = 0;
            for (int i = 0; i < axises.Length; i++)
            {
                var axisEnum = axises[i];

                // This calls the SetVelocitySP overload that takes a ratio, not the float overload
                // defined at the top of this file.
                sendCnt += SetVelocitySP(axisEnum, speedRatio);
            }
            sendCnt += cszmcaux.zmcaux.ZAux_Direct_Base(g_handle, axismap.Length, axismap);
            // SP moves take their speeds from the force, start-move and end-move speed parameters,
            // which is why SetVelocitySP runs for each axis before this call.
            sendCnt += cszmcaux.zmcaux.ZAux_Direct_MoveAbsSp(g_handle, axismap.Length, axismap, positionArray);
            iRet = sendCnt;
            return iRet;
        }
        #endregion

        /// <summary>
        /// The controller's number of the axis.
        /// </summary>
        private int Get_AxisId(HXAxis axis)
        {
            // Every command in this file resolves its axis here, so the number sent to the
            // controller is the AxisId carried by the HXAxis instance itself.
            return axis.AxisId;
        }

    }
}
