/*
 * Homes the tip gantry and keeps the device link alive from a background thread. HomeAll homes Z
 * first, then homes X and moves Y, and waits on each. It collects every driver reply into one
 * buffer, and only when all replies are empty does it refresh each tip's stored position; it
 * returns 0 on success and -1 on failure or when not connected. StartCheckAxisStatus launches
 * CheckAxis on one background thread, and the shared isCheckRunning flag is what
 * StopCheckTipStatus clears to end that loop.
 */
using DataRWDalDrive;
using DataRWDalDrive.Model;
using DriverLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using SOCON.API;
using System.Diagnostics;
using System.Threading;
using System.Text;

using log4net;
using DriverManager.VelroTec;

namespace DriverManager.PrivaVia
{
    public partial class SOCONXYZTips : TipsBase
    {
        static SOCONXYZTips()
        {
            tipFile = AppDomain.CurrentDomain.BaseDirectory + "TipConfig.xml";
        }

        /// <summary>
        /// 回零下针  1 回零，判断tip的状态  
        /// </summary>
        /// <returns></returns>
        public override int HomeAll()
        {
            StringBuilder sbResult = new StringBuilder();
            int ret = -1;
            if (!_connected)
            {
                ret = -1;
            }
            else
            {
                HXAxis tipAxisX, tipAxisY, tipAxisZ;
                tipAxisX = GetHXAxis();
                tipAxisY = GetYHXAxis();
                tipAxisZ = GetZHXAxis();
                //Z方向先回零
                sbResult.Append(soconDevice?.MoveOrigin(tipAxisZ.AxisId, tipAxisZ.HomeParam.HomeSpeed, tipAxisZ.HomeParam.HomeSpeed * 0.6f,
                    30000, 100, 40, tipAxisZ.HomeParam.HomeAcc, false, true, false, 64));
                // Waiting here means the X and Y commands are sent only after Z has finished or
                // the wait has timed out.
                sbResult.Append(soconDevice?.WaitActionDone(tipAxisZ.AxisId, 10000));
                //X方向回正
                sbResult.Append(soconDevice?.MoveOrigin(tipAxisX.AxisId, tipAxisX.HomeParam.HomeSpeed, tipAxisX.HomeParam.HomeSpeed / 5,
                    tipAxisX.HomeParam.HomeSpeed / 5, 30000, 100, 100, 40, tipAxisX.HomeParam.HomeAcc, false, true, 64));
                // Y is driven with MoveTo rather than homed with MoveOrigin, so its final place
                // comes from these parameters.
                sbResult.Append(soconDevice?.MoveTo(tipAxisY.AxisId, tipAxisY.HomeParam.HomeSpeed, tipAxisY.HomeParam.HomeSpeed / 5, 30000, 100, 40, tipAxisY.HomeParam.HomeAcc,
                    false, 60, true, false, 64));
                // X and Y run together, and this single wait covers both axes.
                sbResult.Append(soconDevice?.WaitActionDone(new List<int>() { tipAxisX.AxisId, tipAxisY.AxisId }, 10000));

                //TipAz 1 to home
                TipsCollect.ToList().ForEach(tip => tip.AZ1Home = false);
                // The wait covers every tip id in TipsCollect, so the timeout applies to the whole
                // group at once.
                sbResult.Append(soconDevice?.WaitActionDone(TipsCollect.Select(tip => tip.TipId).ToList(), 10000));
                TipsCollect.ToList().ForEach(tip => tip.AZ1Home = false);
                sbResult.Append(soconDevice?.WaitActionDone(TipsCollect.Select(tip => tip.TipId).ToList(), 10000));

                // Success is judged only by the collected text: every driver call must return an
                // empty string, and any returned text marks homing as failed. When soconDevice is
                // null, each ?. call yields null, which appends nothing, so it also counts as
                // success.
                bool index = sbResult.ToString().Length == 0;
                if (index)
                {
                    TipsCollect.ToList().ForEach(tip => tip.AZ1Home = false);
                    // This reads through TipsCollect[0], so it assumes the collection holds at
                    // least one tip.
                    GetXPosition(TipsCollect[0]);
                    // Each tip's Y and Z, plus its own X reading, are copied into the tip object
                    // so later moves start from fresh coordinates.
                    TipsCollect.ToList().ForEach(tip => RefreshTipPosition(tip));
                }

                string result = sbResult.ToString();
                LogHelper.Debug("Home" + result);

                // This test matches the index check above, so ret is 0 exactly when the positions
                // were refreshed.
                if (string.IsNullOrEmpty(result))
                {
                    ret = 0;//返回成功
                }
                else
                {
                    ret = -1;
                }
            }

            return ret;
        }

        /// <summary>
        /// 检测tipman状态
        /// 每隔十秒检测连接机器信号
        /// </summary>
        public void StartCheckAxisStatus()
        {
            // The flag is checked and set inside the lock, so two callers cannot start two monitor
            // threads.
            lock (g_locker_client)
            {
                if (!isCheckRunning)
                {
                    isCheckRunning = true;
                    checkThread = new Thread(CheckAxis);
                    checkThread.IsBackground = true;
                    checkThread.Start(); //起动监视线程
                }
            }
        }

        /// <summary>
        /// 停止读取状态
        /// </summary>
        public void StopCheckTipStatus()
        {
            int i = 0;
            // Clearing the flag first lets CheckAxis leave its loop at the next check, which can
            // take up to about a second because of its sleep.
            isCheckRunning = false;
            if (checkThread == null)
            {
                return;
            }
            while (checkThread.IsAlive)
            {
                Thread.Sleep(100);
                i++;
                // After more than ten 100 ms polls, Abort is requested on every further pass until
                // the thread ends.
                if (i > 10)
                {
                    checkThread.Abort();
                }
            }
        }

        /// <summary>
        /// 检测轴的状态
        /// </summary>
        private void CheckAxis()
        {
            while (isCheckRunning)
            {
                try
                {
                    // An emergency stop of type 1 closes the link and skips reconnecting, so the
                    // device stays closed while that condition holds.
                    if (DeviceBase.IsEMGStop && DeviceBase.EMGStopType == 1)
                    {
                        if (_connected)
                        {
                            Close();
                        }
                    }
                    else
                    {
                        if (!_connected)
                        {
                            // Close runs before Open and Initial, so each reconnect attempt starts
                            // from a closed link.
                            Close();
                            Open();
                            Initial();
                        }

                        // The timer is not running on the first pass, so the probe runs at once
                        // and then at most once every ten seconds.
                        if (!kPZWE72OXO.IsRunning || kPZWE72OXO.Elapsed > TimeSpan.FromSeconds(10))
                        {
                            kPZWE72OXO.Restart();
                            if (_connected && this.m_nConnectType == 1)//是要检测连接状态的
                            {
                                int x = 0;
                                // Both the system connectivity check and the probe of
                                // DeviceAddress must succeed; the returned flags in x are not
                                // used.
                                bool connect = NativeMethods.InternetGetConnectedState(out x, 0) && NativeMethods.CheckNetStatus(DeviceAddress);
                                if (!connect)
                                {
                                    // Clearing _connected makes the next loop pass take the
                                    // reconnect branch.
                                    _connected = false;
                                }
                            }
                        }
                    }

                    Thread.Sleep(1000);
                }
                catch (Exception)
                {
                    // Exceptions are swallowed and the loop keeps its one-second pace, so one
                    // failed pass does not stop monitoring.
                    Thread.Sleep(1000);
                }
            }
        }

        private void RefreshTipPosition(HXTip tip)
        {
            GetPosition(tip);
            GetYPosition(tip);
            GetZPosition(tip);
        }
    }
}
