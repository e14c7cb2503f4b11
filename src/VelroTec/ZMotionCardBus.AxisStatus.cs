/*
 * Polls one axis on a zmcaux motion card and turns the controller's replies into the flags on
 * axis.Status. Every poll holds statusLock, so the reconnect steps and the status read never
 * overlap with another poll that takes the same lock. A zero g_handle makes the poll reopen the
 * card first. A 3402 reply zeroes the handle, so the next poll does that reopen. Each status-word
 * bit is copied into its own flag, and an alarm is raised only on the poll where the bit first
 * turns on. The method returns the controller's code, and axis.Status is stamped Updated only when
 * every read before the enable read returned 0.
 */
using log4net;
using System;
using System.Linq;
using System.Threading;
using static cszmcaux.zmcaux;
using DriverLibrary;
using DataRWDalDrive;
using System.Windows;

namespace DriverManager.VelroTec
{
    public partial class ZMotionCardBus : CardBase
    {
        public override int GetAxisStatus(HXAxis axis)
        {
            lock (statusLock)
            {
                int ret = 0;
                int idle = 0;
                int axisStatus = 0;
                bool bitValue = false;
                bool hasError = false;
                // hasError collects faults from every branch below, including a failed home result
                // for AxisType 65 and up, and becomes HasError at the end.
                string msg;

                // A zero handle means the card was dropped earlier (see the 3402 branch). After a
                // one-second pause the card is reopened, and IniBus runs again only if more than
                // 1000 ms have passed since it last ran here.
                if (g_handle == IntPtr.Zero)
                {
                    Thread.Sleep(1000);
                    // If Open fails, its code is returned at once and axis.Status keeps its
                    // previous values and UpdateTime.
                    ret = Open();
                    if (ret != 0)
                    {
                        return ret;
                    }
                    Thread.Sleep(100);
                    // Within the interval IniBus is skipped and the status read below still runs on
                    // the new handle.
                    if (IsCheckIntervalElapsed(1000))
                    {
                        ret += IniBus();
                        if (ret != 0)
                        {
                            return ret;
                        }
                    }
                }

                ret = ZAux_Direct_GetIfIdle(g_handle, axis.AxisIdx, ref idle);
                // Code 3402 is handled as a lost connection. The handle is closed, the heartbeat
                // is disposed and the handle is zeroed, so the next poll takes the reopen path
                // above.
                if (ret == 3402)
                {
                    Console.WriteLine(string.Format("控制卡连接已断开,卡:{0}", IP));
                    ZAux_Close(g_handle);
                    if (heartbeat != null)
                    {
                        heartbeat.Dispose();
                    }
                    g_handle = IntPtr.Zero;
                    IsConnected = false;
                    return ret;
                }
                // For 20009 or 20010, Open is called again right away and the handle is not
                // zeroed. The original code is returned, and this poll leaves the status
                // untouched.
                if (ret == 20009 || ret == 20010)
                {
                    Console.WriteLine(string.Format("控制卡通讯异常,正在重连,卡:{0}", IP));
                    Open();
                    return ret;
                }
                if (ret != 0)
                {
                    return ret;
                }

                // This read runs only after the idle read returned 0. The idle value it read is
                // used for Moving and for the trigger flag below.
                ret = ZAux_Direct_GetAxisStatus(g_handle, axis.AxisIdx, ref axisStatus);
                if (ret != 0)
                {
                    return ret;
                }
                // The raw word is kept as read; the flags below each take one bit of it. C# shifts
                // before it applies &, so axisStatus >> 6 & 1 means (axisStatus >> 6) & 1.
                axis.Status.StatusCode = axisStatus;
                // The chained moves wait for this: the axis stands still.
                axis.Status.axisIsOnTrigger = idle != 0;

                if (axis.AxisType < 50)
                {
                    // With HomeMode -1, homing is not taken from bit 6. It ends when the home DI
                    // matches the check below.
                    if (axis.HomeParam.HomeMode == -1)
                    {
                        if (axis.Status.Homing)
                        {
                            // Find returns null if no DI has the axis' home slot and channel, and
                            // homeDi is used without a check.
                            var homeDi = DIsCollect.ToList().Find(cs => cs.Slot == axis.HomeDecSRDISlot && cs.Ch == axis.HomeDecSRDIChannel + 1);
                            // Homing ends when the live ReadDI returns 0 while the collected DI's
                            // Value is true. Until then Moving is not refreshed, so it keeps
                            // whatever value it had when homing began.
                            if (ReadDI(axis.CardIdx, homeDi.SignalIndex) == 0 && homeDi.Value)
                            {
                                axis.Status.Homing = false;
                                axis.Status.Moving = false;
                            }
                        }
                        else
                        {
                            axis.Status.Moving = idle == 0;
                        }
                    }
                    else
                    {
                        axis.Status.Moving = idle == 0;
                        // Example: axisStatus 72 (binary 1001000) gives 72 >> 6 = 1, so Homing is
                        // true. The same word also has bit 3 set, which raises the driver alarm
                        // below.
                        axis.Status.Homing = (axisStatus >> 6 & 1) == 1;
                        // A home command ends on the poll that sees the axis stand with the homing
                        // bit off: the axis is homed.
                        if (axis.Status.HomeCommand && idle != 0 && !axis.Status.Homing)
                        {
                            axis.Status.IsHomed = true;
                            axis.Status.HomeCommand = false;
                        }
                    }
                }
                else if (axis.AxisType < 65)
                {
                    // Axis types 50 to 64 take Moving and Homing straight from idle and bit 6.
                    // They have no home-completion step, so IsHomed and HomeCommand are not
                    // changed here.
                    axis.Status.Moving = idle == 0;
                    axis.Status.Homing = (axisStatus >> 6 & 1) == 1;
                }
                else
                {
                    axis.Status.Moving = idle == 0;
                    // The new bit is kept in a local so it can be compared with the stored Homing.
                    // The check below then fires once, on the poll where bit 6 falls while a home
                    // command is pending.
                    bool homing = (axisStatus >> 6 & 1) == 1;
                    if (axis.Status.HomeCommand && axis.Status.Homing && !homing)
                    {
                        uint homeStatus = 0;
                        ret = ZAux_BusCmd_GetHomeStatus(g_handle, (uint)axis.AxisIdx, ref homeStatus);
                        // A home status other than 1 counts as a failure only when CheckHomeResult
                        // is set. Otherwise IsHomed becomes true whatever the card reported.
                        if (homeStatus != 1 && axis.Status.CheckHomeResult)
                        {
                            hasError = true;
                            msg = string.Format("回零失败,卡:{0},轴号:{1},{2}", IP, axis.AxisIdx, axis.AxisName);
                            Console.WriteLine(msg);
                            OnAlarm(new AlarmEventArgs(axisStatus, msg));
                        }
                        axis.Status.HomeFailed = hasError;
                        axis.Status.IsHomed = !hasError;
                        axis.Status.HomeCommand = false;
                    }
                    axis.Status.Homing = homing;
                }

                // Each flag below follows one pattern. On a 0-to-1 change the poll writes a
                // message and raises OnAlarm with the raw word. The stored flag then takes the new
                // bit, so a bit that stays on raises no second alarm.
                bitValue = (axisStatus >> 1 & 1) == 1;
                if (!axis.Status.FollowErrorWarn && bitValue)
                {
                    msg = string.Format("随动误差超限告警,卡:{0},轴号:{1},{2}", IP, axis.AxisIdx, axis.AxisName);
                    Console.WriteLine(msg);
                    OnAlarm(new AlarmEventArgs(axisStatus, msg));
                }
                axis.Status.FollowErrorWarn = bitValue;
                if (bitValue)
                {
                    hasError = true;
                }

                bitValue = (axisStatus >> 2 & 1) == 1;
                // The comm-error bit is the only one that also reports its falling edge. That
                // alarm carries code 0 instead of the status word.
                if (!axis.Status.CommError && bitValue)
                {
                    msg = string.Format("与远程轴通讯出错,卡:{0},轴号:{1},{2}", IP, axis.AxisIdx, axis.AxisName);
                    Console.WriteLine(msg);
                    OnAlarm(new AlarmEventArgs(axisStatus, msg));
                }
                else if (axis.Status.CommError && !bitValue)
                {
                    msg = string.Format("与远程轴通讯恢复,卡:{0},轴号:{1},{2}", IP, axis.AxisIdx, axis.AxisName);
                    Console.WriteLine(msg);
                    OnAlarm(new AlarmEventArgs(0, msg));
                    // This sleep and the ServoOperation call run inside statusLock, so a recovery
                    // poll holds the lock for at least 200 ms.
                    Thread.Sleep(200);
                    ServoOperation(axis, true);
                }
                axis.Status.CommError = bitValue;

                bitValue = (axisStatus >> 3 & 1) == 1;
                if (!axis.Status.DriverAlarm && bitValue)
                {
                    msg = string.Format("伺服报警,卡:{0},轴号:{1},{2}", IP, axis.AxisIdx, axis.AxisName);
                    Console.WriteLine(msg);
                    OnAlarm(new AlarmEventArgs(axisStatus, msg));
                }
                axis.Status.DriverAlarm = bitValue;
                if (bitValue)
                {
                    hasError = true;
                }

                bitValue = (axisStatus >> 4 & 1) == 1;
                if (!axis.Status.LimitP && bitValue)
                {
                    // While homing or while a home command is pending, a newly set limit bit is
                    // forced to false. The limit is then neither stored nor counted as an error,
                    // and its alarm fires on a later poll if the bit is still set after homing.
                    if (!axis.Status.Homing && !axis.Status.HomeCommand)
                    {
                        msg = string.Format("正向硬限位,卡:{0},轴号:{1},{2}", IP, axis.AxisIdx, axis.AxisName);
                        Console.WriteLine(msg);
                        OnAlarm(new AlarmEventArgs(axisStatus, msg));
                    }
                    else
                    {
                        bitValue = false;
                    }
                }
                axis.Status.LimitP = bitValue;
                if (bitValue)
                {
                    hasError = true;
                }

                bitValue = (axisStatus >> 5 & 1) == 1;
                if (!axis.Status.LimitN && bitValue)
                {
                    if (!axis.Status.Homing && !axis.Status.HomeCommand)
                    {
                        msg = string.Format("反向硬限位,卡:{0},轴号:{1},{2}", IP, axis.AxisIdx, axis.AxisName);
                        Console.WriteLine(msg);
                        OnAlarm(new AlarmEventArgs(axisStatus, msg));
                    }
                    else
                    {
                        bitValue = false;
                    }
                }
                axis.Status.LimitN = bitValue;
                if (bitValue)
                {
                    hasError = true;
                }

                bitValue = (axisStatus >> 8 & 1) == 1;
                if (!axis.Status.FollowErrorOver && bitValue)
                {
                    msg = string.Format("随动误差超限出错,卡:{0},轴号:{1},{2}", IP, axis.AxisIdx, axis.AxisName);
                    Console.WriteLine(msg);
                    OnAlarm(new AlarmEventArgs(axisStatus, msg));
                }
                axis.Status.FollowErrorOver = bitValue;
                if (bitValue)
                {
                    hasError = true;
                }

                bitValue = (axisStatus >> 9 & 1) == 1;
                if (!axis.Status.SoftLimitP && bitValue)
                {
                    if (!axis.Status.Homing && !axis.Status.HomeCommand)
                    {
                        msg = string.Format("超过正向软限位,卡:{0},轴号:{1},{2}", IP, axis.AxisIdx, axis.AxisName);
                        Console.WriteLine(msg);
                        OnAlarm(new AlarmEventArgs(axisStatus, msg));
                    }
                    else
                    {
                        bitValue = false;
                    }
                }
                axis.Status.SoftLimitP = bitValue;
                // Unlike the hard limits, a stored soft-limit flag does not count as an error
                // while Homing is true.
                if (bitValue && !axis.Status.Homing)
                {
                    hasError = true;
                }

                bitValue = (axisStatus >> 10 & 1) == 1;
                if (!axis.Status.SoftLimitN && bitValue)
                {
                    if (!axis.Status.Homing && !axis.Status.HomeCommand)
                    {
                        msg = string.Format("超过反向软限位,卡:{0},轴号:{1},{2}", IP, axis.AxisIdx, axis.AxisName);
                        Console.WriteLine(msg);
                        OnAlarm(new AlarmEventArgs(axisStatus, msg));
                    }
                    else
                    {
                        bitValue = false;
                    }
                }
                axis.Status.SoftLimitN = bitValue;
                if (bitValue && !axis.Status.Homing)
                {
                    hasError = true;
                }

                // Bit 11 only sets Cancelling. It raises no alarm and does not add to hasError.
                axis.Status.Cancelling = (axisStatus >> 11 & 1) == 1;

                bitValue = (axisStatus >> 12 & 1) == 1;
                if (!axis.Status.SpeedOver && bitValue)
                {
                    msg = string.Format("脉冲频率超限,卡:{0},轴号:{1},{2}", IP, axis.AxisIdx, axis.AxisName);
                    Console.WriteLine(msg);
                    OnAlarm(new AlarmEventArgs(axisStatus, msg));
                }
                axis.Status.SpeedOver = bitValue;
                if (bitValue)
                {
                    hasError = true;
                }

                bitValue = (axisStatus >> 18 & 1) == 1;
                if (!axis.Status.PowerError && bitValue)
                {
                    msg = string.Format("电源异常,卡:{0},轴号:{1},{2}", IP, axis.AxisIdx, axis.AxisName);
                    Console.WriteLine(msg);
                    OnAlarm(new AlarmEventArgs(axisStatus, msg));
                }
                axis.Status.PowerError = bitValue;
                if (bitValue)
                {
                    hasError = true;
                }

                bitValue = (axisStatus >> 22 & 1) == 1;
                if (!axis.Status.Alarm && bitValue)
                {
                    msg = string.Format("告警信号输入,卡:{0},轴号:{1},{2}", IP, axis.AxisIdx, axis.AxisName);
                    Console.WriteLine(msg);
                    OnAlarm(new AlarmEventArgs(axisStatus, msg));
                }
                axis.Status.Alarm = bitValue;
                if (bitValue)
                {
                    hasError = true;
                }

                // Only AxisType 65 and up refresh Enabled. Its return code replaces ret, so a
                // failed enable read is what gets returned.
                if (axis.AxisType >= 65)
                {
                    int enable = 0;
                    ret = ZAux_Direct_GetAxisEnable(g_handle, axis.AxisIdx, ref enable);
                    axis.Status.Enabled = enable == 1;
                }

                // HasError reflects only the bits and the home result checked in this poll. When
                // every bit is clear it returns to false with no alarm.
                axis.Status.HasError = hasError;
                axis.Status.Updated = true;
                axis.Status.UpdateTime = DateTime.Now;
                return ret;
            }
        }
    }
}
