/*
 * Starts and stops a background thread that runs CheckAxisStatus, and sends card-level stop and
 * jog commands to axes. Start and stop share the _isMonitorRunning flag, and only Start takes the
 * lock. Each motion method first checks the card connection and returns early if that fails. A
 * GeneralApi return value of 0 counts as success.
 */
using DriverLibrary;
using log4net;
using Newtonsoft.Json;
using System;
using System.Threading;
using SOCON.API;


namespace DriverManager
{
    public partial class AxesComp: ComponentBase, IDisposable
    {

        #region 读取虚拟IO状态值

        /// <summary>
        /// 开启读取手轮状态值
        /// </summary>
        public void StartCheckAxisStatus()
        {
            // Monitor.Enter with lockTaken makes sure Exit runs only if the lock was actually
            // acquired.
            object lockObj = locker;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(lockObj, ref lockTaken);
                // Checking the flag inside the lock stops two callers from both creating a thread.
                if (!_isMonitorRunning)
                {
                    _isMonitorRunning = true;
                    _monitorThread = new Thread(CheckAxisStatus);
                    _monitorThread.IsBackground = true;
                    _monitorThread.Start();
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(lockObj);
                }
            }
        }
        /// <summary>
        /// 关闭读取手轮状态值
        /// </summary>
        public void StopCheckAxisStatus()
        {
            int count = 0;
            // The flag is cleared before waiting, so a later Start call can create a new thread.
            _isMonitorRunning = false;
            if (_monitorThread == null)
            {
                return;
            }
            // The loop polls every 100 ms. Once count passes 10 (about 1.1 s), Abort is called on
            // each further pass while the thread is still alive.
            while (_monitorThread.IsAlive)
            {
                Thread.Sleep(100);
                count++;
                if (count > 10)
                {
                    _monitorThread.Abort();
                }
            }
        }
        #endregion

        #region 轴操作
        /// <summary>
        /// 全轴急停
        /// </summary>
        /// <returns></returns>
        public bool StopMoveAll()
        {
            if (!CardManager.CheckCompletionConnect(card))
            {
                return false;
            }
            var result = GeneralApi.CARD_EMGStop(card, 2);
            // The EMG status is set only if motion-done reports true, but the return value
            // reflects only the CARD_EMGStop result.
            if (GeneralApi.CARD_MotionDoneStatus(card))
            {
                GeneralApi.CARD_SetEMGStatus(card, true);
            }
            return result == 0;
        }
        /// <summary>
        /// 轴按速率运动
        /// </summary>
        /// <param name="axisID"></param>
        /// <param name="direction"></param>
        /// <returns></returns>
        public bool MoveJog(string axisID, int direction)
        {
            if (!CardManager.CheckCompletionConnect(card))
            {
                return false;
            }
            var result = 0;
            global::DriverLibrary.HXAxis hxAxis = GetAxisByType(axisID);
            // While _isEMGStop is set, jogging is refused.
            if (_isEMGStop)
            {
                return false;
            }
            result = GeneralApi.CARD_MoveJog(card, hxAxis, direction, 50);
            return result == 0;
        }
        /// <summary>
        /// 停止轴点动
        /// </summary>
        /// <param name="axisID"></param>
        public void StopJog(string axisID)
        {
            if (!CardManager.CheckCompletionConnect(card))
            {
                return;
            }
            global::DriverLibrary.HXAxis hxAxis = GetAxisByType(axisID);
            // Any result of the stop call is discarded.
            GeneralApi.CARD_JogMoveStop(card, hxAxis, 2);
        }
        #endregion
    }
}
