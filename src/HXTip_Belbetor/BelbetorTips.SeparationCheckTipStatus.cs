/*
 * Drives the separation axis and homing of a tip device by sending formatted text commands through
 * RawWrite, updating cached axis positions only when a write succeeds. A background monitor keeps
 * the connection alive and reads tip positions. StartCheckTipStatus, StopCheckTipStatus and
 * CheckTipStatusLoop share _checkTipStatusRunning and _checkTipStatusThread: start creates one
 * thread, the loop runs while the flag is true, and stop clears the flag, then waits for the
 * thread or aborts it.
 */
using System;
using System.Linq;
using System.Threading;
using DataRWDalDrive;
using DataRWDalDrive.Model;
using DriverLibrary;

namespace DriverManager.HXTip_Belbetor
{
    public partial class BelbetorTips : TipsBase
    {
        /// <summary>
        /// Sends the matched axis's homing velocity scaled by 1000 and truncated to int, so 0.0125
        /// becomes 12; returns 0 on a successful write and -1 otherwise.
        /// </summary>
        public override int HomeSeparationDistance()
        {
            HXAxis _xAxis = AxisCollect.First(axis => axis.Name == Nqf5fBu5sn());
            float _distance = GetHomeVm(_xAxis.HomeParam);
            bool isOk = RawWrite(string.Format(JOPCEj5nZf(), (int)(_distance * 1000)));
            if (isOk)
            {
                // A failed write leaves the cached position unchanged.
                SetAxisCurPos(nvi5WY47XB(), 9f);
            }
            if (!isOk)
            {
                return -1;
            }
            return 0;
        }

        public override int MoveSeparationDistance(float distance, int speedRatio = 100)
        {
            // Distances at or below the minimum are refused before anything is sent, except in
            // simulation.
            if (distance <= _minSeparationDistance && !IsSimulation())
            {
                return -1;
            }
            HXAxis _xAxis = AxisCollect.First(axis => axis.Name == Ru05Icu7nl());
            // A speedRatio of 0 means a move in the home direction and is replaced by 30.
            bool _HomeDirection = speedRatio == 0;
            if (_HomeDirection)
            {
                speedRatio = 30;
            }
            float _velocity = GetSpeed(_xAxis, speedRatio);
            // Distance is scaled but stays a float, while velocity is truncated, so 2.5 and 1.25
            // format as 2500 and 1250.
            string _strCmd = string.Format(LR75NIu7nQ(), distance * 1000, (int)(_velocity * 1000));
            bool isOk = RawWrite(_strCmd);
            if (isOk)
            {
                SetAxisCurPos(nvi5WY47XB(), distance);
                return 0;
            }
            return -1;
        }


        public override int HomeAll()
        {
            string _strCmd = string.Format(EwYQkmu7aY(), _mainCommNumber, _mainCommNumber);
            bool isCompleted = RawWrite(_strCmd);
            if (isCompleted)
            {
                // Command positions are zeroed and tips cleared only after a successful home.
                AxisCollect.ToList().ForEach(axis => { axis.CommandPosition = 0; });
                TipsCollect.ToList().ForEach(tip => { tip.Clear(); });
                SetAxisCurPos(nvi5WY47XB(), 9f);
            }
            if (!isCompleted)
            {
                return -1;
            }
            return 0;
        }
        public void StartCheckTipStatus()
        {
            lock (_statusMonitorExitLock)
            {
                // Checked and set under the lock so concurrent callers cannot start a second
                // thread.
                if (_checkTipStatusRunning)
                {
                    return;
                }

                _checkTipStatusRunning = true;
                _checkTipStatusThread = new Thread(CheckTipStatusLoop);
                SetThreadIsBackground(_checkTipStatusThread, true);
                StartThread(_checkTipStatusThread);
            }
        }

        public void StopCheckTipStatus()
        {
            int _cycleStopCount = 0;
            _checkTipStatusRunning = false;
            if (_checkTipStatusThread == null)
            {
                return;
            }
            // Polls every 10 ms, signalling CmdQueueResetEvent each time; after more than 10 polls
            // the thread is aborted.
            while (IsThreadAlive(_checkTipStatusThread))
            {
                CmdQueueResetEvent.Set();
                Thread.Sleep(10);
                _cycleStopCount++;
                if (_cycleStopCount > 10)
                {
                    AbortThread(_checkTipStatusThread);
                }
            }
        }
        /// <summary>
        /// 循环检测滴头是否在位
        /// </summary>
        private void CheckTipStatusLoop()
        {
            int _zPosition = 0;

            while (_checkTipStatusRunning)
            {
                _connected = drvTcpHelper != null && drvTcpHelper.Connected;

                // During a type 1 emergency stop the loop only closes the connection and does not
                // reconnect.
                if (DeviceBase.IsEMGStop && DeviceBase.EMGStopType == 1)
                {
                    if (IsDeviceConnected(this))
                    {
                        Close();
                    }
                }
                else
                {
                    if (!_connected)
                    {
                        Open();
                        InitialDevice(this);
                    }

                    // A read is due on the first pass, before the stopwatch runs, and then at most
                    // once per 60 seconds.
                    bool _isTimeout = !IsStopwatchRunning(_positionReadTimer)
                        || IsLonger(_positionReadTimer.Elapsed, TimeSpan.FromSeconds(60d));
                    if (_isTimeout)
                    {
                        _positionReadTimer.Restart();
                        // The read is skipped if EndEvent is signalled within 1 ms; an SD position
                        // of 0 falls back to the Z position from the tips.
                        if (!EndEvent.WaitOne(1))
                        {
                            _zPosition = GetSDPosition();
                            if (_zPosition == 0)
                            {
                                _zPosition = GetZPosition(TipsCollect.ToList());
                            }
                        }
                    }
                }

                Thread.Sleep(500);
            }
        }
        private static string Nqf5fBu5sn() => string.Empty;

        private static string Ru05Icu7nl() => string.Empty;

        private static string nvi5WY47XB() => string.Empty;

        private static string JOPCEj5nZf() => string.Empty;

        private static string LR75NIu7nQ() => string.Empty;

        private static string EwYQkmu7aY() => string.Empty;

        private static string NULPVhu7n5() => string.Empty;

        /// <summary>
        /// First throws InvalidOperationException when no axis has the name.
        /// </summary>
        private void SetAxisCurPos(string axisName, float pos) => AxisCollect.First(axis => axis.Name == axisName).CurPos = pos;

        static BelbetorTips()
        {
            // Plain concatenation, so the appended part must carry any path separator.
            tipFile = AppDomain.CurrentDomain.BaseDirectory + NULPVhu7n5();
        }
        private void ResetTip(HXTip tip)
        {
            SetAxisCurPos(tip.AxisName, 0f);
        }
    }
}
