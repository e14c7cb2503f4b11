/*
 * Blocks the calling thread until a set of axes finishes a commanded move, then reports whether it
 * ended normally. Under stateLocker it clears each axis's in-position flag, waits, then polls
 * every 100 ms for alarm, disconnect, emergency stop, stop request or timeout, until each axis is
 * not moving and is in position again. Paused time is kept off the timeout clock. An optional
 * re-check then waits for in-position once more and compares target with actual position on
 * servo-on axes, with retries. The loop only reads axis status, so that status must be refreshed
 * elsewhere while it sleeps; the card's busy and stop flags are cleared on exit.
 */
using DriverLibrary;
using System;
using System.Linq;
using System.Diagnostics;
using DriverManager;
using System.Runtime.CompilerServices;
using System.Threading;

namespace DriverManager
{
    public partial class AxesComp : ComponentBase, IDisposable
    {
        //단순 동작 체크 용도
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public bool IsMoveStop(HXAxis[] axisIds, out bool isCancel, int timeOut = 60, int startDelayTime = 500, bool posDeviationCheckEnable = true)
        {
            // Holding stateLocker for the whole wait blocks other users of the lock for up to
            // timeOut seconds, longer while paused.
            lock (stateLocker)
            {
                bool isAlarm = false;
                bool checkStop = false;
                isCancel = false;

                // In simulation it returns true at once with isCancel false, without sleeping or
                // touching the card's busy and stop flags.
                if (IsSimulator)
                {
                    return true;
                }

                Stopwatch stopwatch = Stopwatch.StartNew();
                //스톱함수 체크했는지여부
                bool[] blIsMove = new bool[axisIds.Length];

                for (int i = 0; i < axisIds.Length; i++)
                {
                    HXAxis hXAxis = card.AxisCollect.ToList().Find(item => item == axisIds[i]);
                    // Clears the in-position flag, so a move counts as finished only after the
                    // status monitor's next poll sees the axis stand (that poll sets it again).
                    hXAxis.Status.IsInPosition = false;
                }

                // The stopwatch is already running, so this startDelayTime sleep (500 ms by
                // default) counts toward the timeout.
                Thread.Sleep(startDelayTime);

                while (true)
                {
                    // Disconnect or emergency stop sets both checkStop and isCancel, so the method
                    // returns true; callers must read isCancel to tell this from a finished move.
                    if (!card.IsConnected || _isEMGStop)
                    {
                        checkStop = true;
                        isCancel = true;
                        stopwatch.Stop();
                        WriteLog(string.Concat("Move check canceled: ", _isEMGStop ? "emergency stop" : "card not connected", ", axes: ", string.Join(", ", axisIds.Select(x => x.Name))));
                        break;
                    }

                    Thread.Sleep(100);

                    for (int i = 0; i < axisIds.Length; i++)
                    {
                        HXAxis _stAxis = card.AxisCollect.ToList().Find(item => item == axisIds[i]);

                        // An alarm on any axis aborts; this break only leaves the for loop, so
                        // isAlarm carries the exit out of the outer loop below.
                        if (_stAxis.Status.IsAlarm)
                        {
                            isAlarm = true;
                            checkStop = true;
                            isCancel = true;
                            stopwatch.Stop();
                            WriteLog(string.Format("Axis alarm while moving: {0}", string.Join(", ", axisIds.Select(x => x.Name))));
                            break;
                        }

                        //명령 이동 종료됐으면 저장
                        blIsMove[i] = !_stAxis.Status.IsMoving && _stAxis.Status.IsInPosition;
                    }

                    if (isAlarm)
                    {
                        break;
                    }

                    // Recomputed each poll, so one unfinished axis keeps the loop going; with an
                    // empty axis array All is true and the first poll counts as done.
                    checkStop = blIsMove.All(item => item);

                    // timeOut is in seconds: the default 60 means 60000 ms of running stopwatch
                    // time. A stop request also lands here and is consumed by SetStop(false),
                    // again returning true with isCancel set.
                    if (card.IsStop || stopwatch.ElapsedMilliseconds > timeOut * 1000)
                    {
                        checkStop = true;
                        isCancel = true;
                        stopwatch.Stop();
                        WriteLog(string.Concat("Move check timeout: ", card.IsStop ? "stop requested" : "time over", ", axes: ", string.Join(", ", axisIds.Select(x => x.Name))));
                        card.SetStop(false);
                        break;
                    }

                    // Stopping the stopwatch while paused keeps paused time out of the timeout; it
                    // restarts on the first poll after the pause clears.
                    if (_isPause == true)//일시정지
                    {
                        if (stopwatch.IsRunning)
                        {
                            stopwatch.Stop();
                        }
                    }
                    else//재시작
                    {
                        //스탑워치 확인후 미작동일때 재작동
                        if (!stopwatch.IsRunning)
                        {
                            stopwatch.Start();
                        }
                    }

                    if (!checkStop)
                    {
                        continue;
                    }

                    stopwatch.Stop();

                    // The re-check repeats until no servo-on axis is off its target by more than
                    // its InPositionRange, or retries run out.
                    if (posDeviationCheckEnable)
                    {
                        HXAxis checkAxis = null;
                        float deviation = 0.0f;
                        int retryCount = 0;

                        while (true)
                        {
                            checkStop = true;
                            for (int i = 0; i < axisIds.Length; i++)
                            {
                                checkAxis = card.AxisCollect.ToList().Find(item => item == axisIds[i]);
                                if (checkAxis.IsServoOn())
                                {
                                    // Only servo-on axes are cleared here and later waited on and
                                    // measured; servo-off axes are ignored.
                                    checkAxis.Status.IsInPosition = false;
                                }
                            }

                            bool isInPosition;
                            // This wait ends when every servo-on axis reports in position, or on
                            // emergency stop, disconnect or the timeout.
                            stopwatch.Restart();
                            do
                            {
                                if (!card.IsConnected || _isEMGStop || stopwatch.ElapsedMilliseconds > timeOut * 1000)
                                {
                                    isCancel = true;
                                    break;
                                }
                                isInPosition = true;
                                for (int i = 0; i < axisIds.Length; i++)
                                {
                                    checkAxis = card.AxisCollect.ToList().Find(item => item == axisIds[i]);
                                    if (checkAxis.IsServoOn() && !checkAxis.Status.IsInPosition)
                                    {
                                        isInPosition = false;
                                        break;
                                    }
                                }
                                Thread.Sleep(100);
                            } while (!isInPosition);
                            stopwatch.Stop();

                            if (isCancel)
                            {
                                // A cancelled re-check makes the result false even though the move
                                // itself was seen finished.
                                checkStop = false;
                                WriteLog(string.Concat("Position re-check canceled, axes: ", string.Join(", ", axisIds.Select(x => x.Name))));
                                break;
                            }

                            for (int i = 0; i < axisIds.Length; i++)
                            {
                                checkAxis = card.AxisCollect.ToList().Find(item => item == axisIds[i]);
                                if (checkAxis.IsServoOn())
                                {
                                    // Example: Target 100.0 and APOS 99.97 give deviation 0.03;
                                    // with InPositionRange 0.02 the axis fails this pass and is
                                    // logged.
                                    deviation = Math.Abs(checkAxis.Target - checkAxis.APOS);
                                    if (deviation > checkAxis.InPositionRange)
                                    {
                                        checkStop = false;
                                        WriteLog(string.Format("Position deviation {0}, position {1}, axis {2}, retry {3}", new object[] { deviation, checkAxis.APOS, checkAxis.Name, retryCount }));
                                    }
                                }
                            }

                            // retryCount runs 0 to 3, so there are at most four passes, 500 ms
                            // apart; if the fourth still deviates, checkStop stays false.
                            if (checkStop || retryCount >= 3)
                            {
                                break;
                            }

                            retryCount++;
                            Thread.Sleep(500);
                        }
                    }

                    break;
                }

                // Every path after the simulator check reaches here, so busy and stop are cleared
                // before the result is returned.
                card.SetBusy(false);
                card.SetStop(false);
                return checkStop;
            }
        }
    }
}
