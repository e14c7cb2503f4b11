/*
 * Polls a card's axes until the listed ones have stopped and reached position, and reads the
 * EMERGENCY input to keep the _isEMGStop flag current. IsMoveStopThreadSafe works in two phases.
 * The first waits for every listed axis to be stopped and in position, and ends early on emergency
 * stop, card configuration error, axis alarm, cancel or timeout. The second is an optional
 * in-position and position-deviation check with one retry. Both phases reread the card flags and
 * the _isEMGStop and _isPause references on every pass, and GetOperateDI_EMGSignal is where the
 * instance sets and clears _isEMGStop.
 */
using DriverLibrary;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace DriverManager
{
    public partial class AxesComp : ComponentBase, IDisposable
    {
        /// <summary>
        /// 安全检查：等待指定的所有Axis均处于“已停止”状态
        /// </summary>
        /// <remarks>
        /// * 急停、板卡配置异常、轴报警、外部取消或超时时结束等待，isCancel为true
        /// * 暂停期间不计入超时时间
        /// * posDeviationCheckEnable为true时，检查命令位置与实际位置的偏差，超出阈值则重新检查一次
        /// </remarks>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool IsMoveStopThreadSafe(ref CardBase card, in bool _isEMGStop, in bool _isPause, HXAxis[] axisIds, out bool isCancel, int timeOut = 60, int startDelayTime = 500, bool posDeviationCheckEnable = true)
        {
            // isStopped becomes the return value. isAborted marks an early exit, which skips the
            // deviation phase.
            bool isAxisAlarm = false;
            bool isStopped = false;
            bool isAborted = false;
            isCancel = false;
            // Measures timeOut in seconds, 60 s being 60000 ms. The stopwatch is stopped while
            // paused, so pause time does not count.
            Stopwatch stopwatch = Stopwatch.StartNew();
            // isAxisDone[i] belongs to axisIds[i] and is rewritten on every poll.
            bool[] isAxisDone = new bool[axisIds.Length];

            // 清除各轴到位标志
            for (int i = 0; i < axisIds.Length; i++)
            {
                HXAxis axis = card.AxisCollect.ToList().Find(x => x == axisIds[i]);
                // Only a flag set again after this clear can make the axis count as done below.
                axis.Status.IsInPosition = false;
            }
            // The stopwatch is already running, so this delay, 500 ms by default, counts toward
            // the timeout.
            Thread.Sleep(startDelayTime);

            while (true)
            {
                // 判断急停标志立即退出
                if (!card.IsCardConfigOK | _isEMGStop)
                {
                    isStopped = true;
                    isCancel = true;
                    stopwatch.Stop();
                    Fb_LogMessage(string.Format("AxesMove Check_Idle break by {0}{1}{2}", _isEMGStop ? "EMG" : "card config error", " axes: ", string.Join(", ", axisIds.Select(x => x.Name))));
                    isAborted = true;
                    break;
                }
                Thread.Sleep(100);

                for (int i = 0; i < axisIds.Length; i++)
                {
                    HXAxis axis = card.AxisCollect.ToList().Find(x => x == axisIds[i]);
                    // An alarm on any listed axis aborts the whole wait. Axes later in the list
                    // are not checked on that pass.
                    if (axis.Status.IsAlarm)
                    {
                        isAxisAlarm = true;
                        isStopped = true;
                        isCancel = true;
                        stopwatch.Stop();
                        Fb_LogMessage(string.Format("AxesMove Check_Idle axis alarm, axes: {0}", string.Join(", ", axisIds.Select(x => x.Name))));
                        break;
                    }
                    // An axis is done only when it is not moving and is in position; either one
                    // alone is not enough.
                    isAxisDone[i] = !axis.Status.IsMoving && axis.Status.IsInPosition;
                }
                if (isAxisAlarm)
                {
                    isAborted = true;
                    break;
                }

                // All is true for an empty axisIds, so an empty list stops on the first pass.
                isStopped = isAxisDone.All(x => x);

                // 外部取消或超时
                if (card.IsCancel || stopwatch.ElapsedMilliseconds > timeOut * 1000)
                {
                    card.IsWaitStop = false;
                    isStopped = true;
                    isCancel = true;
                    stopwatch.Stop();
                    Fb_LogMessage(string.Format("AxesMove Check_Idle {0}{1}{2}", card.IsCancel ? "cancelled" : "timeout", " axes: ", string.Join(", ", axisIds.Select(x => x.Name))));
                    isAborted = true;
                    break;
                }

                // 暂停期间不计时
                if (_isPause)
                {
                    if (stopwatch.IsRunning)
                    {
                        stopwatch.Stop();
                    }
                }
                else if (!stopwatch.IsRunning)
                {
                    stopwatch.Start();
                }

                if (isStopped)
                {
                    break;
                }
            }

            // The deviation phase runs only when the stop wait ended with all axes done.
            if (!isAborted)
            {
                stopwatch.Stop();

                // 当启动位置偏差检测时
                if (posDeviationCheckEnable)
                {
                    HXAxis axis = null;
                    float deviation = 0f;
                    int retryCount = 0;
                    while (true)
                    {
                        // Each pass starts by assuming success, and any deviation beyond its
                        // threshold clears this.
                        isStopped = true;
                        for (int i = 0; i < axisIds.Length; i++)
                        {
                            axis = card.AxisCollect.ToList().Find(x => x == axisIds[i]);
                            if (axis.IsServOn)
                            {
                                // Only servo-on axes are cleared, waited on and measured in this
                                // phase. Servo-off axes are ignored.
                                axis.Status.IsInPosition = false;
                            }
                        }

                        bool isAllInPosition;
                        // This polls every 100 ms until every servo-on axis reports in position
                        // again. It ends early on emergency stop, card config error, cancel or timeout.
                        stopwatch.Restart();
                        do
                        {
                            if (!card.IsCardConfigOK | _isEMGStop || card.IsCancel || stopwatch.ElapsedMilliseconds > timeOut * 1000)
                            {
                                isStopped = true;
                                isCancel = true;
                                isAborted = true;
                                stopwatch.Stop();
                                Fb_LogMessage(string.Format("AxesMove Check_InPosition break, axes: {0}", string.Join(", ", axisIds.Select(x => x.Name))));
                                break;
                            }
                            if (_isPause)
                            {
                                if (stopwatch.IsRunning)
                                {
                                    stopwatch.Stop();
                                }
                            }
                            else if (!stopwatch.IsRunning)
                            {
                                stopwatch.Start();
                            }
                            isAllInPosition = true;
                            for (int i = 0; i < axisIds.Length; i++)
                            {
                                axis = card.AxisCollect.ToList().Find(x => x == axisIds[i]);
                                if (axis.IsServOn && !axis.Status.IsInPosition)
                                {
                                    isAllInPosition = false;
                                    break;
                                }
                            }
                            Thread.Sleep(100);
                        } while (!isAllInPosition);
                        // Leaves the retry loop at once, so no deviation is measured after an
                        // abort.
                        if (isAborted)
                        {
                            break;
                        }

                        for (int i = 0; i < axisIds.Length; i++)
                        {
                            axis = card.AxisCollect.ToList().Find(x => x == axisIds[i]);
                            if (axis.IsServOn)
                            {
                                // For example, a command position of 10.000 and an encoder
                                // position of 10.012 give a deviation of 0.012. With a threshold
                                // of 0.01 that fails the pass and triggers the retry.
                                deviation = Math.Abs(axis.CmdPosition - axis.EncoderPosition);
                                if (deviation > axis.PosDeviationThreshold)
                                {
                                    isStopped = false;
                                    Fb_LogMessage(string.Format("AxesMove position deviation {0:0.000} {1} {2}", deviation, axis.Name, axis.Remark));
                                }
                            }
                        }

                        // There are at most two passes, with retryCount 0 and then 1. isStopped is
                        // set back to true at the start of each pass, so only a deviation found on
                        // the last pass makes the method return false.
                        if (isStopped || retryCount >= 1)
                        {
                            break;
                        }
                        retryCount++;
                    }
                }
            }

            // Both card flags are cleared on every exit path, including aborts.
            card.IsAxesMoving = false;
            card.IsWaitStop = false;
            // Every abort path also sets isStopped to true, so the return is then true, and only
            // isCancel tells an abort apart from a clean stop.
            return isStopped;
        }

        /// <summary>
        /// 判定当前I/O是否存在EMERGENCY信号，同时更新EMG状态给外部使用
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool GetOperateDI_EMGSignal()
        {
            // This return, and the early returns below, leave _isEMGStop unchanged and report no
            // emergency.
            if (!card.IsCardConfigOK)
            {
                return false;
            }

            var diEMG = card.DIsCollect.FirstOrDefault(x => x.Func == HXDIFunc.EMERGENCY);
            if (diEMG == null)
            {
                return false;
            }

            // Keeps the value from before the refresh, so the code below can tell the edge from
            // the level after UpdateDI.
            bool isLastEMG = diEMG.IsOn;
            // A nonzero error code means the refresh failed. The method then reports false rather
            // than the stale value.
            int errorCode = card.UpdateDI(diEMG.Slot, diEMG.Ch);
            if (errorCode != 0)
            {
                return false;
            }

            // Off before and off now, with _isEMGStop still set, only clears the flag and does not
            // reset the alarm. Going from off to on sets the flag. On to on changes nothing.
            if (!isLastEMG && !diEMG.IsOn && _isEMGStop)
            {
                _isEMGStop = false;
            }
            else if (!isLastEMG && diEMG.IsOn) // I/O状态变化为EMG
            {
                _isEMGStop = true;
            }
            else if (isLastEMG && !diEMG.IsOn) // EMG信号已消失，需要更新报警状态
            {
                _isEMGStop = false;
                // The alarm reset runs only on the on-to-off edge of the input.
                ResetEMGSignalAlarm();
            }
            return diEMG.IsOn;
        }
    }
}
