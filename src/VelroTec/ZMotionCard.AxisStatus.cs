/*
 * Polls one axis of a motion card and mirrors the controller's state into the axis's Status
 * object. The poll first makes sure the card handle is open, reopening and reinitialising it if
 * needed. It then reads the idle flag and the status word, and decodes the status-word bits into
 * Status flags. An alarm is raised only when a fault bit turns on, and HasError, IsUpdated and
 * UpdateTime are refreshed on success. GetAxisEnabled reads the enable flag separately, with no
 * lock and no reconnect.
 */
using System;
using System.Linq;
using System.Threading;
using log4net;
using cszmcaux;
using DriverLibrary;


namespace DriverManager.VelroTec
{
    public partial class ZMotionCard:CardBase
    {
        public override int GetAxisStatus(HXAxis axis)
        {
            // Holds ioLock for the whole poll, so two polls (and their reconnects) never run at
            // once; the move calls do not take it.
            lock (ioLock)
            {
                int ret = 0;
                Int32 IdleValue = 0;
                int status = 0;
                bool state = false;
                bool hasError = false;
                string msg;

                // A zero handle means the card is closed, either at start-up or after the 3402
                // path below cleared it, so this poll reopens it before reading.
                if (g_handle == IntPtr.Zero)
                {
                    Thread.Sleep(1000);
                    ret = Open();
                    if (ret != 0)
                        return ret;
                    Thread.Sleep(100);
                    // IniAxis runs only if IsDelayElapsed(1000) returns true; otherwise the poll
                    // goes on with the fresh handle and no axis reinitialisation.
                    if (IsDelayElapsed(1000))
                    {
                        // ret is 0 here after Open succeeded, so += leaves exactly IniAxis's
                        // code.
                        ret += IniAxis();
                        if (ret != 0)
                            return ret;
                    }
                }

                ret = zmcaux.ZAux_Direct_GetIfIdle(g_handle, axis.AxisNo, ref IdleValue);
                // For return code 3402 the handle is closed, the status timer is disposed and the
                // handle is zeroed. The next poll then takes the reopen path above.
                if (ret == 3402)
                {
                    Console.WriteLine(string.Format("Card [{0}] status read error", IP));
                    zmcaux.ZAux_Close(g_handle);
                    if (statusTimer != null)
                        statusTimer.Dispose();
                    g_handle = IntPtr.Zero;
                    IsConnected = false;
                    return ret;
                }
                // For these codes Open is retried at once, but its result is ignored and the
                // original code is returned. Status is left unchanged for this poll.
                if (ret == 20009 || ret == 20010)
                {
                    Console.WriteLine(string.Format("Card [{0}] connection lost", IP));
                    Open();
                    return ret;
                }
                // Any other failure returns before Status is touched, so IsUpdated and UpdateTime
                // keep the values from the last good poll.
                if (ret != 0)
                    return ret;

                ret = zmcaux.ZAux_Direct_GetAxisStatus(g_handle, axis.AxisNo, ref status);
                if (ret != 0)
                    return ret;

                // The raw word is stored before decoding, so callers can read bits this method
                // does not map.
                axis.Status.StatusValue = status;

                // Each fault flag is decoded the same way: shift, then mask one bit. For example,
                // status 0x12 (18) gives 18>>1&1 = 1, and 18>>4&1 = 1. An alarm fires only on a
                // rising edge, where the stored flag was false and the bit is now set, so a fault
                // that stays on is reported once.
                state = (status >> 1 & 1) == 1;
                if (!axis.Status.FollowErrorWarning & state)
                {
                    msg = string.Format("Follow error warning [{0}:{1},{2}]", IP, axis.AxisNo, axis.AxisName);
                    Console.WriteLine(msg);
                    RaiseAlarm(this, new AlarmEventArgs(status, msg));
                }
                axis.Status.FollowErrorWarning = state;
                if (state)
                    hasError = true;

                state = (status >> 2 & 1) == 1;
                if (!axis.Status.CommError & state)
                {
                    msg = string.Format("Communication error [{0}:{1},{2}]", IP, axis.AxisNo, axis.AxisName);
                    Console.WriteLine(msg);
                    RaiseAlarm(this, new AlarmEventArgs(status, msg));
                }
                axis.Status.CommError = state;
                if (state)
                    hasError = true;

                state = (status >> 4 & 1) == 1;
                // While a home run is active, a hard limit that newly turns on is stored as false,
                // with no alarm and no error. If the limit was already stored as true, it stays
                // true and still sets HasError.
                if (!axis.Status.PositiveLimit & state)
                {
                    if (axis.Status.IsHomeRunning)
                    {
                        state = false;
                    }
                    else
                    {
                        msg = string.Format("+ limit ON [{0}:{1},{2}]", IP, axis.AxisNo, axis.AxisName);
                        Console.WriteLine(msg);
                        RaiseAlarm(this, new AlarmEventArgs(status, msg));
                    }
                }
                axis.Status.PositiveLimit = state;
                if (state)
                    hasError = true;

                state = (status >> 5 & 1) == 1;
                if (!axis.Status.NegativeLimit & state)
                {
                    if (axis.Status.IsHomeRunning)
                    {
                        state = false;
                    }
                    else
                    {
                        msg = string.Format("- limit ON [{0}:{1},{2}]", IP, axis.AxisNo, axis.AxisName);
                        Console.WriteLine(msg);
                        RaiseAlarm(this, new AlarmEventArgs(status, msg));
                    }
                }
                axis.Status.NegativeLimit = state;
                if (state)
                    hasError = true;

                // In home mode -1, the end of homing is detected from a digital input rather than
                // from status bit 6. IsHoming is never set from the status word in this mode.
                if (axis.HomeParam.HomeMode == -1)
                {
                    if (axis.Status.IsHomeRunning)
                    {
                        // The input is matched on slot and on the configured channel plus one, so
                        // the collection's channel numbers are offset by one from
                        // HomeDecSRDIChannel.
                        HXDI unit = DIsCollect.ToList().Find(X => X.Slot == (Int16?)axis.HomeDecSRDISlot && X.Ch == (Int16?)axis.HomeDecSRDIChannel + 1);
                        // Homing and motion are cleared when ReadDI returns 0 while the cached
                        // input Value is true. While homing runs, IsMoving is not refreshed from
                        // the idle flag.
                        if (ReadDI(axis.CardNo, unit.SignalIndex) == 0 && unit.Value)
                        {
                            axis.Status.IsHoming = false;
                            axis.Status.IsMoving = false;
                        }
                    }
                    else
                    {
                        axis.Status.IsMoving = IdleValue == 0;
                    }
                }
                else
                {
                    // A home command ends on the poll that sees the axis stand with the homing bit
                    // off: the axis is homed.
                    if (axis.Status.HomeCommand && IdleValue != 0 && (status >> 6 & 1) == 0)
                    {
                        axis.Status.HomeCommand = false;
                        axis.Status.IsHomed = axis.Status.HomeDone = true;
                    }
                    axis.Status.IsMoving = IdleValue == 0;
                    // IsHoming follows bit 6 directly on every poll in the other home modes.
                    axis.Status.IsHoming = (status >> 6 & 1) == 1;
                }

                state = (status >> 8 & 1) == 1;
                if (!axis.Status.FollowError & state)
                {
                    msg = string.Format("Follow error [{0}:{1},{2}]", IP, axis.AxisNo, axis.AxisName);
                    Console.WriteLine(msg);
                    RaiseAlarm(this, new AlarmEventArgs(status, msg));
                }
                axis.Status.FollowError = state;
                if (state)
                    hasError = true;

                state = (status >> 9 & 1) == 1;
                // Soft limits differ from hard limits in one way. Even a soft limit that was
                // already stored as true does not count toward HasError while a home run is
                // active.
                if (!axis.Status.PositiveSoftLimit & state)
                {
                    if (axis.Status.IsHomeRunning)
                    {
                        state = false;
                    }
                    else
                    {
                        msg = string.Format("+ soft limit ON [{0}:{1},{2}]", IP, axis.AxisNo, axis.AxisName);
                        Console.WriteLine(msg);
                        RaiseAlarm(this, new AlarmEventArgs(status, msg));
                    }
                }
                axis.Status.PositiveSoftLimit = state;
                if (state && !axis.Status.IsHomeRunning)
                    hasError = true;

                state = (status >> 10 & 1) == 1;
                if (!axis.Status.NegativeSoftLimit & state)
                {
                    if (axis.Status.IsHomeRunning)
                    {
                        state = false;
                    }
                    else
                    {
                        msg = string.Format("- soft limit ON [{0}:{1},{2}]", IP, axis.AxisNo, axis.AxisName);
                        Console.WriteLine(msg);
                        RaiseAlarm(this, new AlarmEventArgs(status, msg));
                    }
                }
                axis.Status.NegativeSoftLimit = state;
                if (state && !axis.Status.IsHomeRunning)
                    hasError = true;

                // Bit 11 is only mirrored into Canceling; it raises no alarm and does not affect
                // HasError.
                axis.Status.Canceling = (status >> 11 & 1) == 1;

                state = (status >> 12 & 1) == 1;
                if (!axis.Status.OverSpeed & state)
                {
                    msg = string.Format("Over speed [{0}:{1},{2}]", IP, axis.AxisNo, axis.AxisName);
                    Console.WriteLine(msg);
                    RaiseAlarm(this, new AlarmEventArgs(status, msg));
                }
                axis.Status.OverSpeed = state;
                if (state)
                    hasError = true;

                state = (status >> 18 & 1) == 1;
                if (!axis.Status.PowerError & state)
                {
                    msg = string.Format("Power error [{0}:{1},{2}]", IP, axis.AxisNo, axis.AxisName);
                    Console.WriteLine(msg);
                    RaiseAlarm(this, new AlarmEventArgs(status, msg));
                }
                axis.Status.PowerError = state;
                if (state)
                    hasError = true;

                state = (status >> 22 & 1) == 1;
                if (!axis.Status.AlarmInput & state)
                {
                    msg = string.Format("ALM ON [{0}:{1},{2}]", IP, axis.AxisNo, axis.AxisName);
                    Console.WriteLine(msg);
                    RaiseAlarm(this, new AlarmEventArgs(status, msg));
                }
                axis.Status.AlarmInput = state;
                if (state)
                    hasError = true;

                // HasError is rebuilt from this poll's bits alone, so it clears as soon as no
                // counted bit is set.
                axis.Status.HasError = hasError;
                axis.Status.IsUpdated = true;
                axis.Status.UpdateTime = DateTime.Now;
                // Every failing call has already returned, so ret is 0 here.
                return ret;
            }
        }

        /// <summary>
        /// Reads the axis enable from the controller into Status.Enabled, which IsServoOn reads.
        /// </summary>
        public override int GetAxisEnabled(HXAxis axis)
        {
            // Unlike GetAxisStatus, this read takes no lock and does not reopen a closed card; it
            // simply returns -1.
            if (g_handle == IntPtr.Zero)
                return -1;
            int enable = 0;
            // The axis is addressed by AxisId here, while the status poll uses AxisNo.
            int ret = zmcaux.ZAux_Direct_GetAxisEnable(g_handle, axis.AxisId, ref enable);
            // On a failed read, Enabled keeps its previous value.
            if (ret == 0)
                axis.Status.Enabled = enable == 1;
            return ret;
        }
    }
}
