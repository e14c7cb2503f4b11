/*
 * Drives the tip head's X, Y and Z axes through soconDevice: homing Z, stopping one axis, a Z
 * move-and-wait used for loading a tip, and a combined XY absolute move. The implemented methods
 * share one pattern: they look up the axis, append each device call's result to a StringBuilder,
 * and treat an empty result as success. After moving or stopping, each one calls
 * SCXYZ_HomeCurrentPosition with 10000, then either writes the axis CurPos or reads the tip
 * position back. The multi-channel overloads, the single-tip MoveAbsZ and MoveRelativeZ, and the
 * first LoadTip overload return -1 without calling the device.
 */
using DriverLibrary;
using SOCON.API;
using SOCON.API.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Runtime.CompilerServices; //This NameSpace Is For The “ [MethodImpl(MethodImplOptions.NoInlining)]”

namespace DriverManager.PrivaVia
{
    /// <summary>
    /// Tip Control Functions Based On SCDevice (The Device Driver From SOCON.API)
    /// </summary>
    public partial class SOCONXYZTips : TipsBase
    {
        #region Control functions
        /// <summary>
        /// Reset Z
        /// </summary>
        /// <param name="hXTip"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int HomeZ(HXTip hXTip)
        {
            HXAxis zAxis = null;
            StringBuilder ReturnString = null;

            // Not connected returns -1 before any device call, which is the same code HomeZ uses
            // for a device failure.
            if (!_connected)
                return -1;

            zAxis = GetZHXAxis();
            if (ReturnString == null) ReturnString = new StringBuilder();

            // The first speed is HomeSpeed and the second is 60% of it; for example, a HomeSpeed
            // of 50 gives 50 and 30. The other numbers and flags are fixed for every call.
            ReturnString.Append(soconDevice?.SCXYZ_Home(zAxis.Name, Convert.ToSingle(zAxis.HomeParam.HomeSpeed),
                             Convert.ToSingle(zAxis.HomeParam.HomeSpeed) * 0.6f, 30000, 100, 40, zAxis.InvertStep, false, true, false, 64));

            // The homing call is followed by the same SCXYZ_HomeCurrentPosition call with 10000
            // that every implemented method uses.
            ReturnString.Append(soconDevice?.SCXYZ_HomeCurrentPosition(zAxis.Name, 10000));

            // This is set to 0 even when the device returned text, so the cached position assumes
            // homing finished at zero.
            zAxis.CurPos = 0;

            // The log is written whether the text is empty or not, under this tag.
            WriteLog("SetHXZAxisAlarm：", ReturnString.ToString());

            // Empty text returns 0 and any text returns -1. If soconDevice is null, each ?. call
            // gives null, which appends nothing, so the method returns 0.
            return string.IsNullOrEmpty(ReturnString.ToString()) ? 0 : -1;
        }

        /// <summary>
        /// Reset Z For Multi-channel
        /// </summary>
        /// <param name="hXTips"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int HomeZ(List<HXTip> hXTips)
        {
            // Returns -1 without reading hXTips or calling the device.
            return -1;
        }


        /// <summary>
        /// Z-axis Absolute Motion
        /// </summary>
        /// <param name="hXTip"></param>
        /// <param name="position"></param>
        /// <param name="speedRatio"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int MoveAbsZ(HXTip hXTip, float position, int speedRatio = 100)
        {
            // Returns -1 and sends no motion command.
            return -1;
        }


        /// <summary>
        /// Z Axis Batch Absolute Movement
        /// </summary>
        /// <param name="hXTips"></param>
        /// <param name="positionArray"></param>
        /// <param name="speedRatio"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int MoveAbsZ(List<HXTip> hXTips, float[] positionArray, int speedRatio = 100)
        {
            // Returns -1 and does not read the tips or positionArray.
            return -1;
        }

        /// <summary>
        /// Z-axis Relative Motion
        /// </summary>
        /// <param name="hXTip"></param>
        /// <param name="distance"></param>
        /// <param name="speedRatio"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int MoveRelativeZ(HXTip hXTip, float distance, int speedRatio = 100)
        {
            // Returns -1 and sends no motion command.
            return -1;
        }

        /// <summary>
        /// Z-axis Relative Motion
        /// </summary>
        /// <param name="hXTips"></param>
        /// <param name="distanceArray"></param>
        /// <param name="speedRatio"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int MoveRelativeZ(List<HXTip> hXTips, float[] distanceArray, int speedRatio = 100)
        {
            // Returns -1 and does not read distanceArray.
            return -1;
        }

        /// <summary>
        /// Drive The Needle To Stop X Movement
        /// </summary>
        /// <param name="hXTip"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int StopMoveX(HXTip hXTip)
        {
            StringBuilder ReturnString = null;
            // The stop methods pass the axis numbers 1, 2 and 3 directly, while the other methods
            // pass an axis Name.
            int iAxisX = 1;

            if (!_connected)
                return -1;

            if (ReturnString == null) ReturnString = new StringBuilder();

            ReturnString.Append(soconDevice?.SCXYZ_Stop(iAxisX));
            // The stop is sent first, then SCXYZ_HomeCurrentPosition on the same axis number.
            ReturnString.Append(soconDevice?.SCXYZ_HomeCurrentPosition(iAxisX, 10000));

            // Reads the X position back into the tip after the stop. Its return value is not
            // checked.
            GetXPosition(hXTip);

            WriteLog("StopMoveX：", ReturnString.ToString());

            // Failure here is 1, not -1, so a caller can tell a device error (1) from not
            // connected (-1).
            return string.IsNullOrEmpty(ReturnString.ToString()) ? 0 : 1;
        }

        /// <summary>
        /// Drive The Needle To Stop Y Movement
        /// </summary>
        /// <param name="hXTip"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int StopMoveY(HXTip hXTip)
        {
            StringBuilder ReturnString = null;
            int iAxisY = 2;
            if (!_connected)
                return -1;

            if (ReturnString == null) ReturnString = new StringBuilder();

            // The same stop sequence as StopMoveX, using axis number 2.
            ReturnString.Append(soconDevice?.SCXYZ_Stop(iAxisY));
            ReturnString.Append(soconDevice?.SCXYZ_HomeCurrentPosition(iAxisY, 10000));

            // Reads the Y position back after the stop. Its result is ignored.
            GetYPosition(hXTip);

            WriteLog("StopMoveY：", ReturnString.ToString());

            // Returns 0 on empty text, 1 on device text and -1 when not connected.
            return string.IsNullOrEmpty(ReturnString.ToString()) ? 0 : 1;
        }



        /// <summary>
        /// Control Needle To Stop Multi-channel Y Movement
        /// </summary>
        /// <param name="hXTips"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int StopMoveY(List<HXTip> hXTips)
        {
            // Returns -1 without stopping any tip.
            return -1;
        }


        /// <summary>
        /// 驱动探针停止Z轴运动
        /// </summary>
        /// <param name="hXTip"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int StopMoveZ(HXTip hXTip)
        {
            StringBuilder ReturnString = null;
            int iAxisZ = 3;

            if (!_connected)
                return -1;


            if (ReturnString == null) ReturnString = new StringBuilder();

            // The same stop sequence as the X and Y versions, using axis number 3.
            ReturnString.Append(soconDevice?.SCXYZ_Stop(iAxisZ));
            ReturnString.Append(soconDevice?.SCXYZ_HomeCurrentPosition(iAxisZ, 10000));

            // Reads the Z position back into the tip. Its result is not checked.
            GetZPosition(hXTip);

            WriteLog("StopMoveZ：", ReturnString.ToString());

            return string.IsNullOrEmpty(ReturnString.ToString()) ? 0 : 1;
        }

        /// <summary>
        /// 控制探针多通道停止Z轴运动
        /// </summary>
        /// <param name="hXTips"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int StopMoveZ(List<HXTip> hXTips)
        {
            // Returns -1 without using hXTips.
            return -1;
        }

        /// <summary>
        /// 驱动Tip头轴插Tip
        /// </summary>
        /// <param name="hXTip"></param>
        /// <param name="speedRatio"></param>
        /// <param name="speedRatio2"></param>
        /// <param name="powerRatio"></param>
        /// <param name="safePos"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int LoadTip(HXTip hXTip, int speedRatio = 100, int speedRatio2 = 100, int powerRatio = 80, float safePos = 0)
        {
            // Returns -1. Only the overload that takes a position talks to the device.
            return -1;
        }

        /// <summary>
        /// 驱动多通道的Tip头轴插Tip
        /// </summary>
        /// <param name="hXTips"></param>
        /// <param name="speedRatio"></param>
        /// <param name="speedRatio2"></param>
        /// <param name="powerRatio"></param>
        /// <param name="safePos"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int LoadTip(List<HXTip> hXTips, int speedRatio = 100, int speedRatio2 = 100, int powerRatio = 80, float safePos = 0)
        {
            // Returns -1 without reading any of its arguments.
            return -1;
        }

        /// <summary>
        /// 驱动Tip头轴等待插Tip
        /// </summary>
        /// <param name="hXTip"></param>
        /// <param name="position"></param>
        /// <param name="speedRatio"></param>
        /// <param name="speedRatio2"></param>
        /// <param name="safePos"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int LoadTip(HXTip hXTip, float position, int speedRatio = 100, int speedRatio2 = 100, float safePos = 0)
        {
            // Unlike the other implemented methods, this overload does not check _connected before
            // using the device.
            StringBuilder ReturnString = null;
            HXAxis ZHxAxis = null;
            float fVels;
            float fZVelSpeed;
            bool bSpeedFalg = false;
            bool bSpeed2Flag = false;
            bool bCheckZ = false;

            if (ReturnString == null) ReturnString = new StringBuilder();
            ZHxAxis = GetZHXAxis();

            // A speedRatio of 0 falls back to the value in oJNWwTCA4b. Any other value, including
            // a negative one, goes to GetGlobalSpeed unchanged.
            bSpeedFalg = speedRatio == 0;
            if (bSpeedFalg)
                speedRatio = oJNWwTCA4b;

            fVels = GetGlobalSpeed(ZHxAxis, speedRatio);

            // A speedRatio2 of 0 falls back to Y9jW6y4OLY in the same way.
            bSpeed2Flag = speedRatio2 == 0;
            if (bSpeed2Flag)
                speedRatio2 = Y9jW6y4OLY;

            fZVelSpeed = GetGlobalSpeed(ZHxAxis, speedRatio2);

            // The target is position, and position minus safePos is passed as the third argument.
            // For example, position 80 and safePos 10 send 80 and 70.
            ReturnString.Append(soconDevice?.SCXYZ_MoveAbsWaitInPos(ZHxAxis.Name, position, position - safePos, fVels, false, false, false, 0));

            // Blocks the calling thread for xL7WrggIkS milliseconds before the follow-up calls.
            Thread.Sleep(xL7WrggIkS);

            ReturnString.Append(soconDevice?.SCXYZ_HomeCurrentPosition(ZHxAxis.Name, 10000));

            // This second call uses hXTip.Name rather than the Z axis name, so both names receive
            // SCXYZ_HomeCurrentPosition.
            ReturnString.Append(soconDevice?.SCXYZ_HomeCurrentPosition(hXTip.Name, 10000));

            // CurPos changes only when all three calls returned nothing. It becomes safePos, not
            // position; with position 80 and safePos 10 it records 10. On device text it keeps its
            // old value and the method returns 1.
            bCheckZ = ReturnString.Length == 0;
            if (bCheckZ)
                ZHxAxis.CurPos = safePos;

            return string.IsNullOrEmpty(ReturnString.ToString()) ? 0 : 1;
        }

        /// <summary>
        /// 驱动多个Tip头轴等待插Tip
        /// </summary>
        /// <param name="hXTips"></param>
        /// <param name="positionArray"></param>
        /// <param name="speedRatio"></param>
        /// <param name="speedRatio2"></param>
        /// <param name="safePos"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int LoadTip(List<HXTip> hXTips, float[] positionArray, int speedRatio = 100, int speedRatio2 = 100, float safePos = 0)
        {
            // Returns -1 without reading positionArray.
            return -1;
        }

        /// <summary>
        /// X,Y轴绝对运动
        /// </summary>
        /// <param name="hXTip"></param>
        /// <param name="positionX"></param>
        /// <param name="positionY"></param>
        /// <param name="speedRatio"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int MoveAbsXY(HXTip hXTip, float positionX, float positionY, int speedRatio = 100)
        {
            StringBuilder ReturnString = null;
            HXAxis XHxAxis = null;
            HXAxis YHxAxis = null;
            float fXVels;
            float fYVels;

            // Not connected returns -1, the same code used for a device failure below.
            if (!_connected)
                return -1;

            if (ReturnString == null) ReturnString = new StringBuilder();

            XHxAxis = GetHXAxis();
            YHxAxis = GetYHXAxis();

            // A speedRatio of zero or less becomes 20. Values above 100 are not limited here and
            // go straight to GetGlobalSpeed.
            if (speedRatio <= 0)
                speedRatio = 20;

            fXVels = GetGlobalSpeed(XHxAxis, speedRatio);
            // Both axes share one ratio, but each speed is worked out from its own axis, so X and
            // Y can get different speeds.
            fYVels = GetGlobalSpeed(YHxAxis, speedRatio);

            // X is started with SCXYZ_MoveAbs and a default AlarmSettings, and then Y with
            // SCXYZ_MoveAbsWaitInPos. This order decides which command reaches the device first.
            ReturnString.Append(soconDevice?.SCXYZ_MoveAbs(XHxAxis.Name, positionX, fXVels, default(AlarmSettings)));

            ReturnString.Append(soconDevice?.SCXYZ_MoveAbsWaitInPos(YHxAxis.Name, positionY, fYVels));

            // The follow-up calls go to X and then Y, after both move commands.
            ReturnString.Append(soconDevice?.SCXYZ_HomeCurrentPosition(XHxAxis.Name, 10000));

            ReturnString.Append(soconDevice?.SCXYZ_HomeCurrentPosition(YHxAxis.Name, 10000));

            // Both cached positions are set to the targets even when the device returned text.
            XHxAxis.CurPos = positionX;
            YHxAxis.CurPos = positionY;

            // The log tag is the same one HomeZ uses. The text is logged even when it is empty.
            WriteLog("SetHXZAxisAlarm：", ReturnString.ToString());

            // Any device text returns -1, so this method cannot be told apart from not connected
            // by its return code.
            return string.IsNullOrEmpty(ReturnString.ToString()) ? 0 : -1;
        }
        #endregion
    }
}
