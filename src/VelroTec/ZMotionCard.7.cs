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
            int bResetState;
            if (g_handle == IntPtr.Zero)
                return -1;
            bResetState = 0;
            // The servo-enable result alone is returned; the output writes below do not change it.
            bResetState = cszmcaux.zmcaux.ZAux_Direct_SetAxisEnable(g_handle, (int)axis, servoOn ? 1 : 0);
            if (HasLimitReset(axis))
            {
                string LimitPName = YLRDoHUGBG[axis];
                // An empty output name means the axis has no such output configured and is
                // reported as a failure after the drive enable was already sent.
                if (LimitPName == "")
                    return -1;
                HXDO XP_LimitResetState = DOsCollect.ToList().Find(a => a.DOName == LimitPName);
                // StatusHigh inverts the output level: with it set, the output is driven low when
                // the servo is switched on.
                this.SetDOBit(XP_LimitResetState.DOAddress, XP_LimitResetState.ByteAddress, XP_LimitResetState.StatusHigh ? !servoOn : servoOn, XP_LimitResetState.CardNo, XP_LimitResetState.NodeNo);
            }
            if (HasServoReadyCheck(axis))
            {
                string ServoName = egUDUEKkWi[axis];
                if (ServoName == "")
                    return -1;
                HXDI ServoReady = DIsCollect.ToList().Find(IsServoReadyDI);
                // The read result is discarded; the code relies on GetDIBit updating Status on the
                // found input before it is checked.
                this.GetDIBit(ServoReady.DIAddress, ServoReady.ByteAddress);
                if (ServoReady.Status)
                {
                    HXDO ServoDO = DOsCollect.ToList().Find(a => a.DOName == ServoName);
                    this.SetDOBit(ServoDO.DOAddress, ServoDO.ByteAddress, ServoDO.StatusHigh ? !servoOn : servoOn, ServoDO.CardNo, ServoDO.NodeNo);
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
            // An empty name or an output not found in the collection skips the pulse and returns
            // 0.
            string AlarmName = QfDDFojUPN[axis];
            if (AlarmName != "")
            {
                HXDO AxisAlarm = DOsCollect.ToList().Find(a => a.DOName == AlarmName);
                bool isAlarm = AxisAlarm != null;
                if (isAlarm)
                {
                    mResult = this.SetDOBit(AxisAlarm.DOAddress, AxisAlarm.ByteAddress, AxisAlarm.StatusHigh ? true : false, AxisAlarm.CardNo, AxisAlarm.NodeNo);
                    // Pulses the alarm-clear output active, inactive, then active again, holding
                    // each level 100 ms so the drive sees the edges; the second write's result is
                    // added, but the third assignment overwrites the total, so only the last
                    // write's result is returned.
                    Thread.Sleep(100);
                    mResult += this.SetDOBit(AxisAlarm.DOAddress, AxisAlarm.ByteAddress, !AxisAlarm.StatusHigh ? true : false, AxisAlarm.CardNo, AxisAlarm.NodeNo);
                    Thread.Sleep(100);
                    mResult = this.SetDOBit(AxisAlarm.DOAddress, AxisAlarm.ByteAddress, AxisAlarm.StatusHigh ? true : false, AxisAlarm.CardNo, AxisAlarm.NodeNo);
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
            // With no open card handle every card command fails, so -1 is returned before any
            // state is touched.
            if (g_handle == IntPtr.Zero)
                return -1;
            bResetState = 0;
            if (pause)
            {
                SaveMoveCoordSys(axis);
                // Pauses only an axis that is moving and not already paused; otherwise returns 0
                // without calling the card.
                if (!GetAxisState(axis).IsPause && GetAxisState(axis).IsMoving)
                {
                    bResetState = cszmcaux.zmcaux.ZAux_Direct_MovePause(g_handle, (int)axis, 0);
                    // The pause flag is set only when the card accepts the pause (return 0), so a
                    // failed call leaves the axis treated as still running.
                    GetAxisState(axis).IsPause = bResetState == 0;
                }
            }
            else
            {
                SaveMoveCoordSys(axis);
                if (GetAxisState(axis).IsPause)
                {
                    bResetState = cszmcaux.zmcaux.ZAux_Direct_MoveResume(g_handle, (int)axis);
                    // The flag stays set if resume fails, so a later resume call retries instead
                    // of skipping the axis.
                    GetAxisState(axis).IsPause = bResetState != 0;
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
            // Every card call returns 0 on success, so the sum is 0 only when all calls succeed;
            // any nonzero total means at least one step failed, without saying which.
            bResetState += cszmcaux.zmcaux.ZAux_Direct_SetAtype(g_handle, (int)axis, GetAxisHome(axis));
            bResetState += cszmcaux.zmcaux.ZAux_Direct_SetInvertStep(g_handle, (int)axis, GetAxisDir(axis));//反向
            bResetState += cszmcaux.zmcaux.ZAux_Direct_SetUnits(g_handle, (int)axis, GetAxisEC(axis));
            // Start speed is forced to 0 before the speed percent is applied.
            bResetState += cszmcaux.zmcaux.ZAux_Direct_SetLspeed(g_handle, (int)axis, 0f);
            bResetState += this.SetAxisSpeedPercent(axis, 100);
            bResetState += cszmcaux.zmcaux.ZAux_Direct_SetCreep(g_handle, (int)axis, GetAxisParams(axis).Creep);
            bResetState += cszmcaux.zmcaux.ZAux_Direct_SetRsLimit(g_handle, (int)axis, GetAxisSoftLimitN(axis));
            bResetState += cszmcaux.zmcaux.ZAux_Direct_SetFsLimit(g_handle, (int)axis, GetAxisSoftLimitP(axis));
            bResetState += cszmcaux.zmcaux.ZAux_Direct_SetSramp(g_handle, (int)axis, GetAxisParams(axis).Smooth);
            bResetState += this.SaveAxisPitch(GetCardNo(axis), (int)axis, 0f);
            bResetState += this.SaveAxisEC(GetCardNo(axis), (int)axis, 0f);
            bResetState += this.SaveAxisStartSpeed(GetCardNo(axis), (int)axis, 0f);
            bResetState += this.SaveAxisSpeed(GetCardNo(axis), (int)axis, 0f);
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
                mReturn += cszmcaux.zmcaux.ZAux_Direct_SetRsLimit(g_handle, (int)axis, GetAxisSoftLimitN(axis));
                mReturn += cszmcaux.zmcaux.ZAux_Direct_SetFsLimit(g_handle, (int)axis, GetAxisSoftLimitP(axis));
            }
            else
            {
                // Disabling soft limits widens them to -2e8..2e8 units instead of switching them
                // off; a configured limit outside this range would still be tighter than these
                // values.
                mReturn += cszmcaux.zmcaux.ZAux_Direct_SetRsLimit(g_handle, (int)axis, -2e+08f);
                mReturn += cszmcaux.zmcaux.ZAux_Direct_SetFsLimit(g_handle, (int)axis, 2e+08f);
            }
            return mReturn;
        }
        #endregion
    }
}
