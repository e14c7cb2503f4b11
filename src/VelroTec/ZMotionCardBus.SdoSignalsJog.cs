/*
 * Forwards user-variable writes, bus SDO reads and writes, per-axis input-signal mapping, and jog
 * and velocity setup to the zmcaux controller library through the shared g_handle. Every method
 * returns -1 at once while g_handle is IntPtr.Zero, so a connection must be open before any of
 * them does work. The four signal methods find the axis whose ASI_MOTION_MPITCH equals axisId,
 * read its "index_polarity" text from a per-signal dictionary, map that input to the axis and set
 * the input's inversion. Jogging first applies the speed profile through SetVelocity, then the
 * fast-stop deceleration, then starts continuous motion.
 */
using DriverLibrary;
using System;
using System.IO.Ports;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DriverManager.VelroTec
{
    public partial class ZMotionCardBus : CardBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int WriteUserVar(int cardId, string varname, float value)
        {
            if (g_handle == IntPtr.Zero)
                return -1;
            // Passes the library's return code through unchanged.
            return cszmcaux.zmcaux.ZAux_Direct_SetUserVar(g_handle, varname, value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int ReadSDO(int cardId, uint slot, uint node, uint index, uint subindex, uint type, out int value)
        {
            // The out value is set before the handle check, so callers get 0 even when the call
            // returns -1.
            value = 0;
            if (g_handle == IntPtr.Zero)
                return -1;
            return cszmcaux.zmcaux.ZAux_BusCmd_SDORead(g_handle, slot, node, index, subindex, type, ref value, 0u);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int WriteSDO(int cardId, uint slot, uint node, uint index, uint subindex, uint type, int value)
        {
            if (g_handle == IntPtr.Zero)
                return -1;
            return cszmcaux.zmcaux.ZAux_BusCmd_SDOWrite(g_handle, slot, node, index, subindex, type, value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int SetHomeIO(int cardId, int axisId, float signalInex)
        {
            int ret = 0;
            if (g_handle == IntPtr.Zero) return -1;
            // The axis id given here is matched against ASI_MOTION_MPITCH, which is the same
            // number passed to the controller as the axis argument.
            HXAxis haxis = AxisCollect.ToList().Find(p => p.ASI_MOTION_MPITCH == axisId);
            string strHomeIo = homeInputs[haxis];

            // The configured text has the form index_polarity. For example, "12_PNP" gives input
            // 12 with inversion 1, and "12_NPN" gives inversion 0, because any polarity other than
            // "PNP" takes the else branch.
            string[] strArray = strHomeIo.Split('_');
            ret = 0;
            // Only axis types below 50 get a home input mapped. Types 50 to 64 return -1, and
            // types 65 and above return 0 with nothing sent to the controller.
            if (haxis.AxisType < 50)
            {
                // A HomeMode of -1 skips the mapping and reports success.
                if (haxis.HomeParam.HomeMode == -1)
                    return 0;

                int curInputBitIdx = Convert.ToInt32(strArray[0]);
                ret = cszmcaux.zmcaux.ZAux_Direct_SetDatumIn(g_handle, axisId, curInputBitIdx);
                // Setting the datum input and then its inversion makes two calls, and their codes
                // are summed, so the result is 0 when both calls return 0.
                if (strArray[1].Equals("PNP"))
                {
                    ret += cszmcaux.zmcaux.ZAux_Direct_SetInvertIn(g_handle, curInputBitIdx, 1);
                }
                else
                {
                    ret += cszmcaux.zmcaux.ZAux_Direct_SetInvertIn(g_handle, curInputBitIdx, 0);
                }
            }
            else if (haxis.AxisType < 65)
            {
                ret = -1;
            }
            else
            {
                ret = 0;
            }
            return ret;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int SetFwdLimitIO(int cardId, int axisId, float signalInex)
        {
            int ret = 0;
            if (g_handle == IntPtr.Zero) return -1;
            HXAxis haxis = AxisCollect.ToList().Find(p => p.ASI_MOTION_MPITCH == axisId);
            // Same index_polarity parsing as the home input, but with no axis-type or home-mode
            // check, so every axis gets a forward limit input.
            string strFwdLmtIo = fwdLimitInputs[haxis];

            string[] strArray = strFwdLmtIo.Split('_');
            int curInputBitIdx = Convert.ToInt32(strArray[0]);
            ret = cszmcaux.zmcaux.ZAux_Direct_SetFwdIn(g_handle, axisId, curInputBitIdx);
            if (strArray[1].Equals("PNP"))
            {
                ret += cszmcaux.zmcaux.ZAux_Direct_SetInvertIn(g_handle, curInputBitIdx, 1);
            }
            else
            {
                ret += cszmcaux.zmcaux.ZAux_Direct_SetInvertIn(g_handle, curInputBitIdx, 0);
            }
            return ret;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int SetRevLimitIO(int cardId, int axisId, float signalInex)
        {
            int ret = 0;
            if (g_handle == IntPtr.Zero) return -1;
            HXAxis haxis = AxisCollect.ToList().Find(p => p.ASI_MOTION_MPITCH == axisId);
            // Mirrors the forward limit, but maps the reverse limit input.
            string strRevLmtIo = revLimitInputs[haxis];

            string[] strArray = strRevLmtIo.Split('_');
            int curInputBitIdx = Convert.ToInt32(strArray[0]);
            ret = cszmcaux.zmcaux.ZAux_Direct_SetRevIn(g_handle, axisId, curInputBitIdx);
            if (strArray[1].Equals("PNP"))
            {
                ret += cszmcaux.zmcaux.ZAux_Direct_SetInvertIn(g_handle, curInputBitIdx, 1);
            }
            else
            {
                ret += cszmcaux.zmcaux.ZAux_Direct_SetInvertIn(g_handle, curInputBitIdx, 0);
            }
            return ret;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int SetAlarmIO(int cardId, int axisId, float signalInex)
        {
            int ret = 0;
            if (g_handle == IntPtr.Zero) return -1;
            HXAxis haxis = AxisCollect.ToList().Find(p => p.ASI_MOTION_MPITCH == axisId);
            // Mirrors the limit setup for the drive alarm input. The inversion is set on the same
            // input index that was just mapped.
            string strAlarmIo = alarmInputs[haxis];

            string[] strArray = strAlarmIo.Split('_');
            int curInputBitIdx = Convert.ToInt32(strArray[0]);
            ret = cszmcaux.zmcaux.ZAux_Direct_SetAlmIn(g_handle, axisId, curInputBitIdx);
            if (strArray[1].Equals("PNP"))
            {
                ret += cszmcaux.zmcaux.ZAux_Direct_SetInvertIn(g_handle, curInputBitIdx, 1);
            }
            else
            {
                ret += cszmcaux.zmcaux.ZAux_Direct_SetInvertIn(g_handle, curInputBitIdx, 0);
            }
            return ret;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int JogMove(HXAxis axis, int direction, int speedRatio = 100)
        {
            int ret = 0;
            if (g_handle == IntPtr.Zero) return -1;
            // The speed profile is applied before motion starts, so the move runs at the new
            // settings.
            ret += SetVelocity(axis, speedRatio);
            // The fast deceleration comes from the axis's Jog_d_speed parameter whatever
            // speedRatio is passed, and it is set before Vmove starts the move.
            ret += cszmcaux.zmcaux.ZAux_Direct_SetFastDec(g_handle, axis.ASI_MOTION_MPITCH, axis.TAxisParm.Jog_d_speed); // FAST_DEC
            // Vmove starts continuous motion in the given direction, and it stops only when a
            // later stop command is sent.
            ret += cszmcaux.zmcaux.ZAux_Direct_Single_Vmove(g_handle, axis.ASI_MOTION_MPITCH, direction);
            return ret;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int JogMove(HXAxis axis, int direction, float speed, float accel, float decel)
        {
            int ret = 0;
            if (g_handle == IntPtr.Zero) return -1;
            // Explicit speed, accel and decel values are still scaled by GlobalSpeed inside
            // SetVelocity.
            ret += SetVelocity(axis, speed, accel, decel);
            ret += cszmcaux.zmcaux.ZAux_Direct_SetFastDec(g_handle, axis.ASI_MOTION_MPITCH, axis.TAxisParm.Jog_d_speed);
            ret += cszmcaux.zmcaux.ZAux_Direct_Single_Vmove(g_handle, axis.ASI_MOTION_MPITCH, direction);
            return ret;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int SetVelocity(HXAxis axis, float speed, float accel, float decel)
        {
            int ret = 0;
            if (g_handle == IntPtr.Zero) return -1;
            // GlobalSpeed acts as a percentage. For example, speed 200 with GlobalSpeed 50 gives
            // 200 × 50 × 0.01 = 100.
            speed = speed * GlobalSpeed * 0.01f;
            accel = accel * GlobalSpeed * 0.01f;
            decel = decel * GlobalSpeed * 0.01f;
            ret = 0;
            // Values of zero or below after scaling are not sent, so the controller keeps its
            // previous setting for that parameter. A GlobalSpeed of 0 therefore sends nothing and
            // returns 0.
            if (speed > 0)
                ret += cszmcaux.zmcaux.ZAux_Direct_SetSpeed(g_handle, axis.ASI_MOTION_MPITCH, speed);
            if (accel > 0)
                ret += cszmcaux.zmcaux.ZAux_Direct_SetAccel(g_handle, axis.ASI_MOTION_MPITCH, accel);
            if (decel > 0)
                ret += cszmcaux.zmcaux.ZAux_Direct_SetDecel(g_handle, axis.ASI_MOTION_MPITCH, decel);
            return ret;
        }
    }
}
