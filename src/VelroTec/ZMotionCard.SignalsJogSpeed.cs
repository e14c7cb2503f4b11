/*
 * Binds each axis's configured home, forward-limit, reverse-limit and alarm inputs to the motion
 * controller, and starts jog moves with scaled speeds. Each signal setter finds the axis by ID,
 * reads that axis's key string from its own lookup, binds the key's input index to the axis and
 * then sets or clears that input's inversion. Jog and ratio-based velocity calls feed into
 * SetVelocity(axis, speed, accel, decel), which applies the global speed percentage before writing
 * to the controller. The signal, jog and float velocity methods return -1 without any controller
 * call when g_handle is zero, and the other results are summed.
 */
namespace DriverManager.VelroTec
{
    using System;
    using System.Linq;
    using System.Runtime.CompilerServices;

    using global::DriverLibrary;


    public partial class ZMotionCard : CardBase
    {
        /// <summary>
        /// 设置回零IO
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int SetHomeIO(int cardId, int axisId, float signalInex)
        {
            // With no open controller handle, return -1 before touching any lookup or the
            // controller.
            if (g_handle == IntPtr.Zero)
            {
                return -1;
            }

            // The axis is matched on AxisID in the card's axis collection, and that axis object is
            // the key into homeInputs.
            HXAxis axis = base.AxisCollect.ToList().Find(a => a.AxisID == axisId);
            string key = homeInputs[axis];
            // The key holds an integer input index, an underscore, then an inversion field;
            // "3_True" gives index 3 with inversion on.
            var strs = key.Split('_');
            int result = 0;

            // A HomeMode of -1 skips home input setup and reports success with 0.
            if (axis.HomeParam.HomeMode == -1)
            {
                return 0;
            }

            // A key equal to this sentinel leaves the input unconfigured, and the method returns
            // 0.
            if (key != "UNREADABLE_1")
            {
                int index = Convert.ToInt32(strs[0]);
                // The return code of binding the datum input starts the sum.
                result = cszmcaux.zmcaux.ZAux_Direct_SetDatumIn(g_handle, axisId, index);

                // "True" inverts the input (1), the second recognised value clears inversion (0),
                // and any other text leaves the controller's current inversion setting alone.
                if (strs[1] == "True")
                {
                    result += cszmcaux.zmcaux.ZAux_Direct_SetInvertIn(g_handle, index, 1);
                }
                else if (strs[1] == "UNREADABLE_2")
                {
                    result += cszmcaux.zmcaux.ZAux_Direct_SetInvertIn(g_handle, index, 0);
                }
            }

            // Zero when every controller call returned zero; a nonzero total means at least one
            // call returned a nonzero code.
            return result;
        }

        /// <summary>
        /// 设置正硬限位
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int SetFwdLimitIO(int cardId, int axisId, float signalInex)
        {
            if (g_handle == IntPtr.Zero)
            {
                return -1;
            }

            // Same key format and sentinel handling as SetHomeIO, but with no HomeMode check, so
            // the forward limit is bound whenever a usable key is present.
            string key = fwdLimitInputs[base.AxisCollect.ToList().Find(a => a.AxisID == axisId)];
            var strs = key.Split('_');
            int result = 0;

            if (key != "UNREADABLE_1")
            {
                int index = Convert.ToInt32(strs[0]);
                // The input is bound as the forward hard limit before its inversion is set.
                result = cszmcaux.zmcaux.ZAux_Direct_SetFwdIn(g_handle, axisId, index);

                if (strs[1] == "True")
                {
                    result += cszmcaux.zmcaux.ZAux_Direct_SetInvertIn(g_handle, index, 1);
                }
                else if (strs[1] == "UNREADABLE_2")
                {
                    result += cszmcaux.zmcaux.ZAux_Direct_SetInvertIn(g_handle, index, 0);
                }
            }

            return result;
        }

        /// <summary>
        /// 设置负硬限位
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int SetRevLimitIO(int cardId, int axisId, float signalInex)
        {
            if (g_handle == IntPtr.Zero)
            {
                return -1;
            }

            // Mirrors the forward-limit setup, using revLimitInputs and the reverse limit binding.
            string key = revLimitInputs[base.AxisCollect.ToList().Find(a => a.AxisID == axisId)];
            var strs = key.Split('_');
            int result = 0;

            if (key != "UNREADABLE_1")
            {
                int index = Convert.ToInt32(strs[0]);
                result = cszmcaux.zmcaux.ZAux_Direct_SetRevIn(g_handle, axisId, index);

                if (strs[1] == "True")
                {
                    result += cszmcaux.zmcaux.ZAux_Direct_SetInvertIn(g_handle, index, 1);
                }
                else if (strs[1] == "UNREADABLE_2")
                {
                    result += cszmcaux.zmcaux.ZAux_Direct_SetInvertIn(g_handle, index, 0);
                }
            }

            return result;
        }

        /// <summary>
        /// 设置报警
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int SetAlarmIO(int cardId, int axisId, float signalInex)
        {
            if (g_handle == IntPtr.Zero)
            {
                return -1;
            }

            // Mirrors the limit setup, using alarmInputs and the alarm input binding.
            string key = alarmInputs[base.AxisCollect.ToList().Find(a => a.AxisID == axisId)];
            var strs = key.Split('_');
            int result = 0;

            if (key != "UNREADABLE_1")
            {
                int index = Convert.ToInt32(strs[0]);
                result = cszmcaux.zmcaux.ZAux_Direct_SetAlmIn(g_handle, axisId, index);

                if (strs[1] == "True")
                {
                    result += cszmcaux.zmcaux.ZAux_Direct_SetInvertIn(g_handle, index, 1);
                }
                else if (strs[1] == "UNREADABLE_2")
                {
                    result += cszmcaux.zmcaux.ZAux_Direct_SetInvertIn(g_handle, index, 0);
                }
            }

            return result;
        }

        /// <summary>
        /// Starts a continuous move in the given direction; the profile is written first so that
        /// Vmove runs with it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int JogMove(HXAxis axis, int direction, int speedRatio = 100)
        {
            if (g_handle == IntPtr.Zero)
            {
                return -1;
            }

            int result = 0;
            // A speedRatio of 0 or less makes SetVelocity write nothing, so the jog then uses
            // whatever profile the controller already holds.
            result += SetVelocity(axis, speedRatio);
            // The fast-decel value is the raw configured Decel, scaled by neither speedRatio nor
            // GlobalSpeed.
            result += cszmcaux.zmcaux.ZAux_Direct_SetFastDec(g_handle, axis.AxisID, axis.AxisCfg.Decel);
            result += cszmcaux.zmcaux.ZAux_Direct_Single_Vmove(g_handle, axis.AxisID, direction);

            return result;
        }

        /// <summary>
        /// Same sequence as the ratio overload, but with explicit speed, accel and decel, which
        /// SetVelocity still scales by the global speed percentage.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int JogMove(HXAxis axis, int direction, float speed, float accel, float decel)
        {
            if (g_handle == IntPtr.Zero)
            {
                return -1;
            }

            int result = 0;
            result += SetVelocity(axis, speed, accel, decel);
            result += cszmcaux.zmcaux.ZAux_Direct_SetFastDec(g_handle, axis.AxisID, axis.AxisCfg.Decel);
            result += cszmcaux.zmcaux.ZAux_Direct_Single_Vmove(g_handle, axis.AxisID, direction);

            return result;
        }

        /// <summary>
        /// Writes the motion profile after scaling every value by DeviceBase.GlobalSpeed as a
        /// percentage.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        /// <summary>
        /// 设置速度
        /// </summary>
        public override int SetVelocity(HXAxis axis, float speed, float accel, float decel)
        {
            if (g_handle == IntPtr.Zero)
            {
                return -1;
            }

            // Example: GlobalSpeed 50 and speed 200 give 100 sent to the controller.
            speed *= DeviceBase.GlobalSpeed * 0.01f;
            accel *= DeviceBase.GlobalSpeed * 0.01f;
            decel *= DeviceBase.GlobalSpeed * 0.01f;

            int result = 0;

            // Only positive values are written; a zero or negative value, including one zeroed by
            // GlobalSpeed 0, leaves the controller's previous setting in place.
            if (speed > 0)
            {
                result += cszmcaux.zmcaux.ZAux_Direct_SetSpeed(g_handle, axis.AxisID, speed);
            }

            if (accel > 0)
            {
                result += cszmcaux.zmcaux.ZAux_Direct_SetAccel(g_handle, axis.AxisID, accel);
            }

            if (decel > 0)
            {
                result += cszmcaux.zmcaux.ZAux_Direct_SetDecel(g_handle, axis.AxisID, decel);
            }

            return result;
        }

        /// <summary>
        /// Derives the profile from the axis configuration scaled by speedRatio percent, then
        /// delegates to the float overload.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        /// <summary>
        /// 设置速度
        /// </summary>
        public override int SetVelocity(HXAxis axis, int speedRatio = 100)
        {
            float speed, accel, decel;

            // Ratios of 0 or less return 0 without any controller call.
            if (speedRatio <= 0)
            {
                return 0;
            }

            // Scaling happens twice: Speed 400 at ratio 50 gives 200 here, then GlobalSpeed 50
            // makes the float overload send 100.
            speed = GetConfigValue(axis.AxisCfg.Speed, speedRatio);
            accel = GetConfigValue(axis.AxisCfg.Accel, speedRatio);
            decel = GetConfigValue(axis.AxisCfg.Decel, speedRatio);

            return SetVelocity(axis, speed, accel, decel);
        }

        /// <summary>
        /// Builds the profile from the SpeedSP, AccelSP and DecelSP settings and hands it to the
        /// float SetVelocitySP overload.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        /// <summary>
        /// 设置速度,速度模式，速度不够不停止运行
        /// </summary>
        public override int SetVelocitySP(HXAxis axis, int speedRatio = 100)
        {
            float speed, accel, decel;
            // Unlike SetVelocity, speedRatio is not checked, so a ratio of 0 passes zeros on.
            speed = GetConfigValue(axis.AxisCfg.SpeedSP, speedRatio);
            accel = GetConfigValue(axis.AxisCfg.AccelSP, speedRatio);
            decel = GetConfigValue(axis.AxisCfg.DecelSP, speedRatio);

            return SetVelocitySP(axis, speed, accel, decel);
        }

        /// <summary>
        /// A configured value scaled by a ratio in percent.
        /// </summary>
        private float GetConfigValue(float value, int ratio)
        {
            // Value 1000 at ratio 30 gives 300; ratio 100 returns the value unchanged.
            return value * ratio * 0.01f;
        }
    }
}
