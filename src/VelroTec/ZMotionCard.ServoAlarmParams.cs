/*
 * Drives a motion card's axes through the zmcaux direct API using the shared controller handle
 * g_handle, and through named digital I/O for brake, servo-on, servo-ready and alarm-clear
 * signals. Each of those signals is found by looking up the axis in its name dictionary, then
 * finding that name in DOsCollect or DIsCollect, and then calling WriteDO or ReadDI with the
 * entry's card and index. Most methods return -1 when g_handle is zero. Methods that issue several
 * card calls add their results together, so 0 is returned when every call returned 0.
 */
using cszmcaux;
using DriverLibrary;
using System;
using System.Linq;
using System.Threading;

namespace DriverManager.VelroTec
{
    public partial class ZMotionCard : CardBase
    {
        #region 基本功能
        /// <summary>
        /// 设置伺服使能
        /// </summary>
        /// <param name="axis"></param>
        /// <param name="servoOn"></param>
        /// <returns>0:成功,-1:失败</returns>
        public override int ServoOperation(HXAxis axis, bool servoOn)
        {
            // Only the result of the enable call is returned; the brake and servo-on output writes
            // do not change it.
            int bResetState;
            if (g_handle == IntPtr.Zero)
                return -1;
            bResetState = 0;
            bResetState = cszmcaux.zmcaux.ZAux_Direct_SetAxisEnable(g_handle, axis.AxisId, servoOn ? 1 : 0);
            if (axis.UseBrake)
            {
                // An empty brake name returns -1 even though the enable command has already been
                // sent to the card.
                string LimitPName = brakeOutputs[axis];
                if (LimitPName == "")
                    return -1;
                // List.Find returns null when no output has this name.
                HXDO XP_LimitResetState = DOsCollect.ToList().Find(a => a.DOName == LimitPName);
                // IsInvertSign inverts the output level: with it set, the output is driven low when
                // the servo is switched on.
                WriteDO(XP_LimitResetState.CardId, XP_LimitResetState.SignalIndex, XP_LimitResetState.IsInvertSign ? !servoOn : servoOn);
            }
            if (axis.UseServoOn)
            {
                string ServoName = servoOnOutputs[axis];
                if (ServoName == "")
                    return -1;
                // The servo-on output is written only while the ready input reads true; otherwise
                // it is skipped, and the return value does not show this.
                HXDI ServoReady = DIsCollect.ToList().Find(a => a.Name == servoReadyInputs[axis]);
                // The read result is discarded; the code relies on ReadDI updating Value on the
                // found input before it is checked.
                ReadDI(ServoReady.CardId, ServoReady.SignalIndex);
                if (ServoReady.Value)
                {
                    HXDO ServoDO = DOsCollect.ToList().Find(a => a.DOName == ServoName);
                    WriteDO(ServoDO.CardId, ServoDO.SignalIndex, ServoDO.IsInvertSign ? !servoOn : servoOn);
                }
            }
            return bResetState;
        }

        /// <summary>
        /// 清除轴报警
        /// </summary>
        /// <param name="axis">轴</param>
        /// <returns>0:成功,-1:失败</returns>
        public override int ClearAxisAlarm(HXAxis axis)
        {
            int mResult = 0;
            // Unlike the other methods this does not check g_handle, and an empty or unknown
            // output name returns 0 without writing anything.
            string AlarmName = alarmClearOutputs[axis];
            if (AlarmName != "")
            {
                HXDO AxisAlarm = DOsCollect.ToList().Find(a => a.DOName == AlarmName);
                bool isAlarm = AxisAlarm != null;
                if (isAlarm)
                {
                    // "IsInvertSign ? true : false" is just IsInvertSign, so the first and last
                    // writes drive that level and the middle write drives its opposite; the method
                    // blocks for about 300 ms in all.
                    mResult = WriteDO(AxisAlarm.CardId, AxisAlarm.SignalIndex, AxisAlarm.IsInvertSign ? true : false);
                    // Pulses the alarm-clear output active, inactive, then active again, holding
                    // each level 100 ms so the drive sees the edges; the results are added.
                    Thread.Sleep(100);
                    mResult += WriteDO(AxisAlarm.CardId, AxisAlarm.SignalIndex, !AxisAlarm.IsInvertSign ? true : false);
                    Thread.Sleep(100);
                    mResult += WriteDO(AxisAlarm.CardId, AxisAlarm.SignalIndex, AxisAlarm.IsInvertSign ? true : false);
                    Thread.Sleep(100);
                }
            }
            return mResult;
        }

        /// <summary>
        /// 轴暂停运动
        /// </summary>
        /// <param name="axis"></param>
        /// <param name="pause"></param>
        /// <returns></returns>
        public override int MovePause(HXAxis axis, bool pause)
        {
            int bResetState;
            if (g_handle == IntPtr.Zero)
                return -1;
            bResetState = 0;
            if (pause)
            {
                // The pause and moving flags checked next are read from axis.Status after
                // GetPosition has been called.
                GetPosition(axis);
                if (!axis.Status.IsPause && axis.Status.IsMoving)
                {
                    // A pause is sent only to an axis that is moving and not already paused; in
                    // every other case the method returns 0 without sending a command.
                    bResetState = cszmcaux.zmcaux.ZAux_Direct_MovePause(g_handle, axis.AxisId, 0);
                    // A pause that fails leaves IsPause false, so a later call can try again.
                    axis.Status.IsPause = bResetState == 0;
                }
            }
            else
            {
                GetPosition(axis);
                // Resume is sent only when the stored status says the axis is paused.
                if (axis.Status.IsPause)
                {
                    bResetState = cszmcaux.zmcaux.ZAux_Direct_MoveResume(g_handle, axis.AxisId);
                    // A successful resume (0) clears IsPause, and a failed one keeps it true.
                    axis.Status.IsPause = bResetState != 0;
                }
            }
            return bResetState;
        }

        /// <summary>
        /// 设置轴参数
        /// </summary>
        /// <param name="axis">轴</param>
        /// <returns></returns>
        public override int SetAxisParam(HXAxis axis)
        {
            int bResetState;
            if (g_handle == IntPtr.Zero)
                return -1;
            bResetState = 0;
            // Type, direction, units, start speed, velocity, creep, soft limits and S-curve are
            // written in sequence, and every result is added even after an earlier call fails.
            bResetState += cszmcaux.zmcaux.ZAux_Direct_SetAtype(g_handle, axis.AxisId, axis.AxisType);
            bResetState += cszmcaux.zmcaux.ZAux_Direct_SetInvertStep(g_handle, axis.AxisId, axis.ReverseDirection ? 1 : 0);//反向
            bResetState += cszmcaux.zmcaux.ZAux_Direct_SetUnits(g_handle, axis.AxisId, axis.PulseEquivalent);
            // The start speed is always written as 0, whatever the axis settings hold.
            bResetState += cszmcaux.zmcaux.ZAux_Direct_SetLspeed(g_handle, axis.AxisId, 0f);
            bResetState += SetVelocity(axis, 100);
            // The creep speed comes from the axis home parameters.
            bResetState += cszmcaux.zmcaux.ZAux_Direct_SetCreep(g_handle, axis.AxisId, axis.HomeParam.HomeCreepSpeed);
            bResetState += cszmcaux.zmcaux.ZAux_Direct_SetRsLimit(g_handle, axis.AxisId, axis.NegativeSoftLimit);
            bResetState += cszmcaux.zmcaux.ZAux_Direct_SetFsLimit(g_handle, axis.AxisId, axis.PositiveSoftLimit);
            bResetState += cszmcaux.zmcaux.ZAux_Direct_SetSramp(g_handle, axis.AxisId, axis.MotionParam.Jerk);
            // These four save helpers always return 0, so they never change the sum.
            bResetState += this.SaveAxisPitch(axis.CardNo, axis.AxisId, 0f);
            bResetState += this.SaveAxisEC(axis.CardNo, axis.AxisId, 0f);
            bResetState += this.SaveAxisStartSpeed(axis.CardNo, axis.AxisId, 0f);
            bResetState += this.SaveAxisSpeed(axis.CardNo, axis.AxisId, 0f);
            return bResetState;
        }

        /// <summary>
        /// 设置轴软限位
        /// </summary>
        /// <param name="axis">轴</param>
        /// <param name="enable">使能</param>
        /// <returns>0:成功</returns>
        public override int SetAxisSoftLimit(HXAxis axis, bool enable)
        {
            int mReturn;
            if (g_handle == IntPtr.Zero)
                return -1;
            mReturn = 0;
            if (enable)
            {
                mReturn += cszmcaux.zmcaux.ZAux_Direct_SetRsLimit(g_handle, axis.AxisId, axis.NegativeSoftLimit);
                mReturn += cszmcaux.zmcaux.ZAux_Direct_SetFsLimit(g_handle, axis.AxisId, axis.PositiveSoftLimit);
            }
            else
            {
                // There is no separate disable call; disabling moves the reverse and forward
                // limits out to -2e8 and 2e8 instead.
                mReturn += cszmcaux.zmcaux.ZAux_Direct_SetRsLimit(g_handle, axis.AxisId, -2e+08f);
                mReturn += cszmcaux.zmcaux.ZAux_Direct_SetFsLimit(g_handle, axis.AxisId, 2e+08f);
            }
            return mReturn;
        }
        #endregion

        /// <summary>
        /// The card keeps no per-axis store for pitch, EC and speeds: nothing to save.
        /// </summary>
        private int SaveAxisPitch(int cardNo, int axisId, float value) => 0;

        /// <summary>
        /// Like SaveAxisPitch, this ignores its arguments and returns 0.
        /// </summary>
        private int SaveAxisEC(int cardNo, int axisId, float value) => 0;

        private int SaveAxisStartSpeed(int cardNo, int axisId, float value) => 0;

        private int SaveAxisSpeed(int cardNo, int axisId, float value) => 0;
    }
}
