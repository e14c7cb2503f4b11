/*
 * Homes one axis on a ZMotion card through the zmcaux calls, choosing a path by axis type and home
 * mode. For axis types below 50, home mode -1 pulses a digital output so the drive homes itself,
 * and any other mode sets speed, creep and ramps before a datum command. Types 50 to 64 are
 * rejected. Types 65 and above use the bus datum commands. The method returns the sum of the card
 * call return codes, so 0 means every call returned 0.
 */
using cszmcaux;
using DriverLibrary;
using SOCON.API;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace DriverManager.VelroTec
{
    public partial class ZMotionCardBus : CardBase
    {
        /// <summary>
        /// 卡回原
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int HomeMove(HXAxis axis, int timeOut = 60)
        {
            // Without an open controller handle no call is made and no axis status is changed.
            if (this.g_handle == IntPtr.Zero)
            {
                return -1;
            }
            // The stop-home flag is cleared each time homing starts.
            IsStopHome = false;
            int ret = 0;

            // Types below 50 take this branch, types 50 to 64 are rejected below, and types 65 and
            // above reach the bus homing code.
            if (axis.AxisType < 50)
            {
                if (axis.HomeParam.HomeMode == -1)
                {
                    //通过输出信号让驱动器自行回原
                    HXDO homeDO = base.DOsCollect.ToList().Find(t => (t as CardDOBase).Source == axis.PositiveHomePin);
                    // Find returns null when no output has the axis home pin as its Source, so
                    // homeDO.SignalIndex would throw here.
                    ret += WriteDO(axis.CardNo, homeDO.SignalIndex, false);
                    // The output goes low, then high, then low, with 300 ms at each of the first
                    // two levels, so this call blocks for about 600 ms.
                    Thread.Sleep(300);
                    ret += WriteDO(axis.CardNo, homeDO.SignalIndex, true);
                    Thread.Sleep(300);
                    ret += WriteDO(axis.CardNo, homeDO.SignalIndex, false);
                    // Both homed flags are set as soon as the pulse ends, without waiting for the
                    // drive to report anything.
                    axis.Status.IsHomed = true;
                    axis.Status.IsDriverHomed = true;
                    return ret;
                }

                //通用配置
                ret = zmcaux.ZAux_Direct_SetSpeed(this.g_handle, axis.MotionNum, axis.HomeParam.HomeVel);
                // Creep is fixed at 20% of the home velocity, e.g. HomeVel 50 gives creep 10.
                ret += zmcaux.ZAux_Direct_SetCreep(this.g_handle, axis.MotionNum, axis.HomeParam.HomeVel * 0.2f);
                if (axis.HomeParam.HomeAcc > 0f && axis.HomeParam.HomeDec > 0f)
                {
                    ret += zmcaux.ZAux_Direct_SetAccel(this.g_handle, axis.MotionNum, axis.HomeParam.HomeAcc);
                    ret += zmcaux.ZAux_Direct_SetDecel(this.g_handle, axis.MotionNum, axis.HomeParam.HomeDec);
                }
                else
                {
                    // Here the normal move ramps are scaled by HomeVel/Vel, which keeps the ramp
                    // time unchanged: Acc 1000, Vel 100 and HomeVel 20 give 200, and both ramps
                    // take 0.1 s.
                    ret += zmcaux.ZAux_Direct_SetAccel(this.g_handle, axis.MotionNum, axis.MoveParam.Acc * (axis.HomeParam.HomeVel / axis.MoveParam.Vel));
                    ret += zmcaux.ZAux_Direct_SetDecel(this.g_handle, axis.MotionNum, axis.MoveParam.Dec * (axis.HomeParam.HomeVel / axis.MoveParam.Vel));
                }

                //执行回原点动作
                if (axis.HomeParam.HomeMode >= 31 && axis.HomeParam.HomeOffset > 0f)
                {
                    // Modes 31 and above with a positive offset send the velocity, the same 20%
                    // creep and the offset. Other modes send only the mode, so the offset is not
                    // used.
                    ret += zmcaux.ZAux_Direct_UserDatum(this.g_handle, axis.MotionNum, axis.HomeParam.HomeMode, axis.HomeParam.HomeVel, axis.HomeParam.HomeVel * 0.2f, axis.HomeParam.HomeOffset);
                }
                else
                {
                    ret += zmcaux.ZAux_Direct_Single_Datum(this.g_handle, axis.MotionNum, axis.HomeParam.HomeMode);
                }
                // The command counts only when the home calls succeeded; the status poll then marks
                // the axis homed when it sees it stand with bit 6 off.
                axis.Status.IsHomed = false;
                axis.Status.HomeCommand = ret == 0;
                return ret;
            }

            if (axis.AxisType < 65)
            {
                // Types 50 to 64 return -1 without touching the card or the axis status.
                return -1;
            }

            //总线轴回原
            ret += zmcaux.ZAux_Direct_SetSpeed(this.g_handle, axis.MotionNum, axis.HomeParam.HomeVel);
            ret += zmcaux.ZAux_Direct_SetCreep(this.g_handle, axis.MotionNum, axis.HomeParam.HomeVel * 0.2f);
            if (axis.HomeParam.HomeAcc > 0f && axis.HomeParam.HomeDec > 0f)
            {
                ret += zmcaux.ZAux_Direct_SetAccel(this.g_handle, axis.MotionNum, axis.HomeParam.HomeAcc);
                ret += zmcaux.ZAux_Direct_SetDecel(this.g_handle, axis.MotionNum, axis.HomeParam.HomeDec);
            }
            else
            {
                ret += zmcaux.ZAux_Direct_SetAccel(this.g_handle, axis.MotionNum, axis.MoveParam.Acc * (axis.HomeParam.HomeVel / axis.MoveParam.Vel));
                ret += zmcaux.ZAux_Direct_SetDecel(this.g_handle, axis.MotionNum, axis.MoveParam.Dec * (axis.HomeParam.HomeVel / axis.MoveParam.Vel));
            }
            // The datum offset is sent before the datum command that starts the run.
            ret += zmcaux.ZAux_BusCmd_SetDatumOffpos(this.g_handle, (uint)axis.MotionNum, axis.HomeParam.HomeOffset);
            ret += zmcaux.ZAux_BusCmd_Datum(this.g_handle, (uint)axis.MotionNum, (uint)axis.HomeParam.HomeMode);
            // Bus homing only starts here; the status poll clears IsHoming and sets IsHomed when
            // the move completes.
            axis.Status.IsHomeFailed = false;
            // Unlike the non-bus path, these flags and HomeCommand are set even when ret is
            // nonzero.
            axis.Status.IsHoming = true;
            axis.Status.IsHomed = false;
            // The status poll reads the home result once bit 6 drops after this command.
            axis.Status.HomeCommand = true;
            return ret;
        }
    }
}
