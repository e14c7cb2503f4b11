/*
 * Homes one axis on the motion card and returns the summed driver status codes, or -1 when no
 * controller handle is open. Mode -1 pulses the digital output whose source matches the axis
 * positive home pin and marks the axis homed at once. Every other mode sets speed, creep and
 * ramps, then starts a homing move on the controller.
 */
using System;
using System.Linq;
using System.Threading;
using cszmcaux;
using DriverLibrary;
using System.Runtime.CompilerServices;

namespace DriverManager.VelroTec
{
    public partial class ZMotionCard : CardBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int HomeMove(HXAxis axis, int timeOut = 60)
        {
            if (g_handle == IntPtr.Zero)
            {
                return -1;
            }

            IsStopHome = false;

            int result = 0;

            if (axis.HomeParam.HomeMode == -1)
            {
                HXDO homeDO = DOsCollect.ToList().Find(x => (x as CardDOBase).Source == axis.PositiveHomePin);

                // Writing low, high, then low with 300 ms holds sends one pulse on the home
                // output.
                result += WriteDO(axis.CardNo, homeDO.SignalIndex, false);
                Thread.Sleep(300);
                result += WriteDO(axis.CardNo, homeDO.SignalIndex, true);
                Thread.Sleep(300);
                result += WriteDO(axis.CardNo, homeDO.SignalIndex, false);

                axis.Status.IsHomed = true;
                axis.Status.HomeDone = true;

                return result;
            }

            result = cszmcaux.zmcaux.ZAux_Direct_SetSpeed(g_handle, axis.AxisNo, axis.HomeParam.HomeSpeed);
            // Creep is 20% of the home speed, so a home speed of 50 gives a creep of 10.
            result += cszmcaux.zmcaux.ZAux_Direct_SetCreep(g_handle, axis.AxisNo, axis.HomeParam.HomeSpeed * 0.2f);

            if (axis.HomeParam.HomeAcc > 0f && axis.HomeParam.HomeDec > 0f)
            {
                result += cszmcaux.zmcaux.ZAux_Direct_SetAccel(g_handle, axis.AxisNo, axis.HomeParam.HomeAcc);
                result += cszmcaux.zmcaux.ZAux_Direct_SetDecel(g_handle, axis.AxisNo, axis.HomeParam.HomeDec);
            }
            else
            {
                // Without explicit home ramps, the move ramps are scaled by the speed ratio: Acc
                // 1000 at Speed 100 with HomeSpeed 20 gives 200.
                result += cszmcaux.zmcaux.ZAux_Direct_SetAccel(g_handle, axis.AxisNo, axis.MoveParam.Acc * (axis.HomeParam.HomeSpeed / axis.MoveParam.Speed));
                result += cszmcaux.zmcaux.ZAux_Direct_SetDecel(g_handle, axis.AxisNo, axis.MoveParam.Dec * (axis.HomeParam.HomeSpeed / axis.MoveParam.Speed));
            }

            // The offset datum call is used only for modes 31 and above with a positive offset,
            // and it takes the same 20% creep.
            if (axis.HomeParam.HomeMode >= 31 && axis.HomeParam.HomeOffset > 0f)
            {
                result += cszmcaux.zmcaux.ZAux_Direct_UserDatum(g_handle, axis.AxisNo, axis.HomeParam.HomeMode, axis.HomeParam.HomeSpeed, axis.HomeParam.HomeSpeed * 0.2f, axis.HomeParam.HomeOffset);
            }
            else
            {
                result += cszmcaux.zmcaux.ZAux_Direct_Single_Datum(g_handle, axis.AxisNo, axis.HomeParam.HomeMode);
            }
            // GetAxisStatus marks the axis homed when the command has ended.
            axis.Status.IsHomed = false;
            // HomeCommand is true only when the summed results are zero.
            axis.Status.HomeCommand = result == 0;

            return result;
        }
    }
}
