/*
 * Handles servo power, alarm reset, pause and resume, axis setup and soft limits for axes on a
 * ZMotion controller through the zmcaux library. Digital outputs are found by name in DOsCollect,
 * using the per-axis names held in brakeOutputs, servoOnOutputs and alarmClearOutputs. The axis
 * type picks the path: types of 65 and above get drive commands, and alarm reset goes by SDO. Each
 * method adds the return codes of its calls into one result. All methods except ClearAxisAlarm
 * return -1 at once when g_handle is zero.
 */
using DriverLibrary;
using SOCON.API;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using cszmcaux;

namespace DriverManager.VelroTec
{
    public partial class ZMotionCardBus : CardBase
    {
        /// <summary>
        /// Writes the brake output and the servo-on output to the same level, flipped when the
        /// output has IsInvertSign. For example, with servoOn true and an inverted output, false is
        /// written. An enabled feature with an empty output name returns -1 before any later step.
        /// A name not found in DOsCollect is skipped and adds nothing to the error.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int ServoOperation(HXAxis axis, bool servoOn)
        {
            if (this.g_handle == IntPtr.Zero)
            {
                return -1;
            }
            var err = 0;
            if (axis.UseBrake)
            {
                var doName = brakeOutputs[axis];
                if (doName == "")
                {
                    return -1;
                }
                var output = base.DOsCollect.ToList().Find(p => p.Name == doName);
                if (output != null)
                {
                    err += WriteDO(output.CardId, output.SignalIndex, output.IsInvertSign ? !servoOn : servoOn);
                }
            }
            if (axis.UseServoOn)
            {
                var doName = servoOnOutputs[axis];
                if (doName == "")
                {
                    return -1;
                }
                var output = base.DOsCollect.ToList().Find(p => p.Name == doName);
                if (output != null)
                {
                    err += WriteDO(output.CardId, output.SignalIndex, output.IsInvertSign ? !servoOn : servoOn);
                }
            }
            // Bus axes get a drive clear before the enable is written. The thread is blocked 200
            // ms after each call, so this branch takes at least 400 ms.
            if (axis.AxisType >= 65)
            {
                err += cszmcaux.zmcaux.ZAux_BusCmd_DriveClear(this.g_handle, (uint)axis.AxisId, 0);
                Thread.Sleep(200);
                err += cszmcaux.zmcaux.ZAux_Direct_SetAxisEnable(this.g_handle, axis.AxisId, servoOn ? 1 : 0);
                Thread.Sleep(200);
            }
            return err;
        }

        /// <summary>
        /// Reads the axis enable from the controller into Status.Enabled, which IsServoOn reads.
        /// </summary>
        public override int GetAxisEnabled(HXAxis axis)
        {
            if (this.g_handle == IntPtr.Zero)
            {
                return -1;
            }
            int enable = 0;
            int err = cszmcaux.zmcaux.ZAux_Direct_GetAxisEnable(this.g_handle, axis.AxisId, ref enable);
            // On failure, Status.Enabled keeps its old value and only the error code is returned.
            if (err == 0)
            {
                axis.Status.Enabled = enable == 1;
            }
            return err;
        }

        /// <summary>
        /// The type ranges split three ways. Below 50 pulses an output, 50 to 64 is refused with
        /// -1, and 65 and above uses SDO writes. No handle check is made before these calls.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int ClearAxisAlarm(HXAxis axis)
        {
            var err = 0;
            if (axis.AxisType < 50)
            {
                var doName = alarmClearOutputs[axis];
                if (doName != "")
                {
                    var output = base.DOsCollect.ToList().Find(p => p.Name == doName);
                    if (output != null)
                    {
                        // Pulses the output idle, active, idle with 100 ms between steps. With
                        // IsInvertSign false it writes false, true, false. An empty name or a
                        // missing output leaves err at 0.
                        err = WriteDO(output.CardId, output.SignalIndex, output.IsInvertSign);
                        Thread.Sleep(100);
                        err += WriteDO(output.CardId, output.SignalIndex, !output.IsInvertSign);
                        Thread.Sleep(100);
                        err += WriteDO(output.CardId, output.SignalIndex, output.IsInvertSign);
                        Thread.Sleep(100);
                    }
                }
            }
            else if (axis.AxisType < 65)
            {
                err = -1;
            }
            else
            {
                // Writes 0x6040 subindex 0, which is the CiA 402 controlword, three times in this
                // order. The value 128 resets the fault, 6 readies the drive, and 15 enables
                // operation. A drive clear is sent after these writes.
                err = WriteSDO(this.CardId, 0, (uint)axis.AxisId, 0x6040, 0, 3, 128);
                Thread.Sleep(100);
                err += WriteSDO(this.CardId, 0, (uint)axis.AxisId, 0x6040, 0, 3, 6);
                Thread.Sleep(100);
                err += WriteSDO(this.CardId, 0, (uint)axis.AxisId, 0x6040, 0, 3, 15);
                Thread.Sleep(100);
                err += cszmcaux.zmcaux.ZAux_BusCmd_DriveClear(this.g_handle, (uint)axis.AxisId, 0);
            }
            return err;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int MovePause(HXAxis axis, bool pause)
        {
            if (this.g_handle == IntPtr.Zero)
            {
                return -1;
            }
            var err = 0;
            if (pause)
            {
                // Refreshes Status through GetPosition so that the pause test below sees current
                // flags. A pause is sent only while moving and not already paused. Otherwise the
                // call returns 0 and does nothing.
                GetPosition(axis);
                if (!axis.Status.IsPause && axis.Status.IsMoving)
                {
                    err = cszmcaux.zmcaux.ZAux_Direct_MovePause(this.g_handle, axis.AxisId, 0);
                    axis.Status.IsPause = err == 0;
                }
            }
            else
            {
                GetPosition(axis);
                if (axis.Status.IsPause)
                {
                    err = cszmcaux.zmcaux.ZAux_Direct_MoveResume(this.g_handle, axis.AxisId);
                    // IsPause stays true if the resume fails, so a later call with pause false can
                    // retry.
                    axis.Status.IsPause = err != 0;
                }
            }
            return err;
        }

        /// <summary>
        /// Sends the stored axis setup to the controller. Soft limits are always written here,
        /// whether or not they are enabled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int SetAxisParam(HXAxis axis)
        {
            if (this.g_handle == IntPtr.Zero)
            {
                return -1;
            }
            var err = 0;
            err += cszmcaux.zmcaux.ZAux_Direct_SetAtype(this.g_handle, axis.AxisId, axis.AxisType);
            err += cszmcaux.zmcaux.ZAux_Direct_SetInvertStep(this.g_handle, axis.AxisId, axis.ReverseDirection ? 1 : 0);
            err += cszmcaux.zmcaux.ZAux_Direct_SetUnits(this.g_handle, axis.AxisId, axis.PulseEquivalent);
            err += cszmcaux.zmcaux.ZAux_Direct_SetLspeed(this.g_handle, axis.AxisId, 0f);
            err += SetVelocity(axis, 100);
            err += cszmcaux.zmcaux.ZAux_Direct_SetCreep(this.g_handle, axis.AxisId, axis.HomeParam.HomeCreepSpeed);
            err += cszmcaux.zmcaux.ZAux_Direct_SetRsLimit(this.g_handle, axis.AxisId, axis.NegativeSoftLimit);
            err += cszmcaux.zmcaux.ZAux_Direct_SetFsLimit(this.g_handle, axis.AxisId, axis.PositiveSoftLimit);
            err += cszmcaux.zmcaux.ZAux_Direct_SetSramp(this.g_handle, axis.AxisId, axis.MotionParam.Jerk);
            // These four writes run after SetVelocity. Any value it set for speed, accel, decel or
            // fast decel is therefore overwritten with 0.
            err += cszmcaux.zmcaux.ZAux_Direct_SetSpeed(g_handle, axis.AxisId, 0f);
            err += cszmcaux.zmcaux.ZAux_Direct_SetAccel(g_handle, axis.AxisId, 0f);
            err += cszmcaux.zmcaux.ZAux_Direct_SetDecel(g_handle, axis.AxisId, 0f);
            err += cszmcaux.zmcaux.ZAux_Direct_SetFastDec(g_handle, axis.AxisId, 0f);
            return err;
        }

        /// <summary>
        /// Enabling writes the configured NegativeSoftLimit and PositiveSoftLimit. Disabling writes
        /// ±200000000 in the units set through SetUnits instead.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int SetAxisSoftLimit(HXAxis axis, bool enable)
        {
            if (this.g_handle == IntPtr.Zero)
            {
                return -1;
            }
            var err = 0;
            if (enable)
            {
                err += cszmcaux.zmcaux.ZAux_Direct_SetRsLimit(g_handle, axis.AxisId, axis.NegativeSoftLimit);
                err += cszmcaux.zmcaux.ZAux_Direct_SetFsLimit(g_handle, axis.AxisId, axis.PositiveSoftLimit);
            }
            else
            {
                //软限位未使能，需要屏蔽软限位位置
                err += cszmcaux.zmcaux.ZAux_Direct_SetRsLimit(g_handle, axis.AxisId, -200000000);
                err += cszmcaux.zmcaux.ZAux_Direct_SetFsLimit(g_handle, axis.AxisId, 200000000);
            }
            return err;
        }
    }
}
