/*
 * Part of a motion-card driver that talks to a controller library through the g_handle connection
 * handle. It reads and writes an axis's command and measured positions, cancels motion on one axis
 * or stops every axis, and initializes all axes in order. Every card call first checks that the
 * handle is nonzero and returns -1 if it is not; other return values come from the library, and
 * IniAxis treats 0 as success. A background thread pings the controller IP once a second and
 * counts consecutive failures. A tick-based helper reports whether a delay has passed since the
 * last check it recorded.
 */
using System;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using DriverLibrary;
using DataRWDalDrive;
using System.Threading;
using DataRWDalDrive.Model;
using log4net;
using cszmcaux;

namespace DriverManager.VelroTec
{
    public partial class ZMotionCard : CardBase
    {

        static ZMotionCard()
        {
            UpdateAvailableCardInfoWhenCreate();
            // The axis-number XML file is located under the application's base directory, not the
            // current working directory.
            axisFile = AppDomain.CurrentDomain.BaseDirectory + "ZMotionAxisNumber.xml";
        }

        #region 获取坐标
        /// <summary>
        /// 获取坐标
        /// </summary>
        public override int GetPosition(HXAxis axis)
        {
            if (g_handle == IntPtr.Zero)
            {
                return -1;
            }

            float commandPosition = 0f;
            var position = 0.0f;

            var result = zmcaux.ZAux_Direct_GetDpos(g_handle, axis.AxisId, ref commandPosition);
            // The result of the command-position read is overwritten here, so only the status of
            // the measured-position read is returned.
            result = zmcaux.ZAux_Direct_GetMpos(g_handle, axis.AxisId, ref position);

            axis.CommandPosition = commandPosition;
            axis.Position = position;
            // The cached values are flagged as fresh and stamped with local time, so readers can
            // judge their age.
            axis.IsPositionUpdated = true;
            axis.PositionUpdateTime = DateTime.Now;
            return result;
        }
        #endregion

        #region 设置坐标
        /// <summary>
        /// 设置坐标
        /// </summary>
        public override int SetPosition(HXAxis axis, float position, int selectedPosType = 3)
        {
            if (g_handle == IntPtr.Zero)
            {
                return -1;
            }

            int result = 0;
            // selectedPosType picks the targets: an odd value writes the command position, and 2
            // or 3 write the measured position. With the default 3, 3%2=1 and 3/2=1, so both are
            // set; 1 sets only the command position and 2 sets only the measured one.
            var isPos = (selectedPosType % 2) == 1;

            if (isPos)
            {
                result += zmcaux.ZAux_Direct_SetDpos(g_handle, axis.AxisId, position);
            }

            var isPfb = (selectedPosType / 2) == 1;

            if (isPfb)
            {
                result += zmcaux.ZAux_Direct_SetMpos(g_handle, axis.AxisId, position);
            }
            // The library statuses are summed, so the result is nonzero if either write returned
            // nonzero.
            return result;
        }
        #endregion

        #region 停止电机移动
        /// <summary>
        /// 停止电机移动
        /// </summary>
        public override int StopMove(HXAxis axis, int mode = 2)
        {
            int result = 0;
            var isSuccess = g_handle != IntPtr.Zero;
            if (isSuccess)
            {
                // mode is passed through unchanged and selects the library's cancel behaviour for
                // this axis.
                result = zmcaux.ZAux_Direct_Single_Cancel(g_handle, axis.AxisId, mode);

            }
            if (!isSuccess)
            {
                result = -1;
            }
            return result;
        }
        #endregion

        #region 急停所有电机
        /// <summary>
        /// 急停所有电机
        /// </summary>
        public override int StopMoveAll(int mode = 2)
        {
            int result = 0;
            var isSuccess = g_handle != IntPtr.Zero;
            if (isSuccess)
            {
                // One library call stops every axis on the card using the given mode.
                result = zmcaux.ZAux_Direct_Rapidstop(g_handle, mode);
            }
            else
            {
                result = -1;
            }
            return result;
        }
        #endregion

        #region 顺序初始化各个轴
        /// <summary>
        /// 顺序初始化各个轴，任一步失败即返回
        /// </summary>
        public override int IniAxis()
        {
            Int32 result = 0;
            // Each axis gets its parameters set, its alarm cleared and its servo enabled, in that
            // order. The method returns the first nonzero status, and axes already handled stay in
            // their new state. It returns 0 if every step succeeds or if AxesCount is 0.
            for (int axisIndex = 0; axisIndex < AxesCount; ++axisIndex)
            {
                var axis = AxisCollect[axisIndex];

                result = SetAxisParam(axis);
                if (result != 0)
                {
                    return result;
                }

                result = ClearAxisAlarm(axis);
                if (result != 0)
                {
                    return result;
                }

                result = ServoOperation(axis, true);
                if (result != 0)
                {
                    return result;
                }
            }

            return result;
        }
        #endregion

        #region 判断电机ID是否存在
        /// <summary>
        /// 判断电机ID是否存在
        /// </summary>
        private bool isAxisNumberExist(int AxisNumber)
        {
            // Returns true for any axis number.
            return true;
        }
        #endregion

        #region 心跳包，定时检测控制器连接
        /// <summary>
        /// 心跳包--定时检测控制器连接
        /// </summary>
        private void StartExecuteDefinateTask()
        {

            // Only one worker is started; later calls do nothing while workerThread is set.
            // IsBackground keeps the thread from holding the process open.
            if (workerThread == null)
            {
                workerThread = new Thread(ExecuteDefinateTask);
                workerThread.IsBackground = true;
                workerThread.Start();
            }

        }
        #endregion

        #region 定时任务主体

        /// <summary>
        /// 定时任务主体
        /// </summary>
        private void ExecuteDefinateTask()
        {
            var disConnectedCount = 0;
            while (true)
            {
                if (IsPingSuccess(IP))
                {
                    disConnectedCount = 0;
                }
                else
                {
                    disConnectedCount++;
                }

                // After five failed pings in a row, the count goes back to zero.
                if (disConnectedCount >= 5)
                {
                    disConnectedCount = 0;
                }
                Thread.Sleep(1000);
            }
        }
        #endregion

        #region ping控制器IP，查看是否为掉线状态
        /// <summary>
        /// ping控制器IP，查看是否为掉线状态
        /// </summary>
        /// <param name="ip">控制卡的ip</param>
        private bool IsPingSuccess(string ip)
        {
            var result = default(bool);
            try
            {
                var ping = new Ping();

                // 定义变量
                var isSendSuccess = default(PingReply);
                var isPingSuccess = default(bool);

                // Waits at most 500 ms for a reply; any exception, such as a bad address, leaves
                // the result false.
                isSendSuccess = ping.Send(ip, 500);

                isPingSuccess = isSendSuccess.Status == IPStatus.Success;
                // 判断
                if (isPingSuccess)
                {
                    result = true;
                }
            }
            catch (Exception)
            {
                result = false;
            }

            return result;
        }
        #endregion

        #region 判断距上次检测是否已超过延迟时间
        /// <summary>
        /// 判断距上次检测是否已超过延迟时间，超过则记录本次时间
        /// </summary>
        /// <param name="delay">延迟检测时间</param>
        private bool IsDelayElapsed(Int32 delay = 1000)
        {
            var result = default(bool);
            var currentTimeL = Environment.TickCount;
            bool isElapsed;
            // Example: with lastCheckTick 10000 and delay 1000, a tick of 10500 gives false and
            // 11001 gives true. Because TickCount wraps to negative values, a tick below
            // lastCheckTick also counts as elapsed.
            if (currentTimeL > lastCheckTick && currentTimeL - lastCheckTick > delay)
            {
                isElapsed = true;
            }
            else
            {
                isElapsed = currentTimeL < lastCheckTick;
            }
            if (isElapsed)
            {
                lastCheckTick = currentTimeL;
                result = true;
            }
            return result;
        }
        #endregion

    }
}
