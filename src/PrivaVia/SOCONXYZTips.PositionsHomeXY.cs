/*
 * Drives the X, Y and Z axes of a SOCON motion device for a group of tips by stopping, homing,
 * making absolute moves and reading positions. Each motion method first checks the _connected flag
 * and sends a command through soconDevice. It then waits for the action to finish, logs the
 * collected error text and maps that text to a status code. Axes are looked up by EnumAxis in the
 * base AxisCollect, and move speeds come from GetGlobalSpeed. Position reads take a shared lock
 * and copy the device value, a timestamp and an updated flag into the HXAxis object.
 */
using SOCON.API;
using SOCON.API.Utility;
using System;
using System.Text;
using System.Runtime.CompilerServices;
using log4net;
using DriverLibrary;
using System.Collections.Generic;
using System.Linq;

namespace DriverManager.PrivaVia
{
    public partial class SOCONXYZTips : TipsBase
    {
        /// <summary>
        /// Returns -1 when not connected, 0 when the device calls returned no error text, and 1
        /// otherwise.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int Stop(List<HXTip> hXTips)
        {
            if (!_connected)
            {
                return -1;
            }

            // When soconDevice is null, the ?. calls yield null and append nothing, so the builder
            // stays empty and the method reports 0.
            var errorSb = new StringBuilder();
            // The action list holds every tip index, then 2*index+1, then 2*index+2, in that
            // order. For tips with Index 0 and 1 it becomes 0, 1, 1, 3, 2, 4, so one number can
            // appear twice.
            var transferAction = new List<int>();
            (from o in hXTips select o.Index).ToList().ForEach(i => transferAction.Add(i));
            (from o in hXTips select o.Index * 2 + 1).ToList().ForEach(i => transferAction.Add(i));
            (from o in hXTips select o.Index * 2 + 2).ToList().ForEach(i => transferAction.Add(i));
            //停止机械手动作
            errorSb.Append(soconDevice?.Stop(transferAction));
            //等待机械手动作停止完成
            errorSb.Append(soconDevice?.WaitActionDone(transferAction, 10000));

            // This runs after the wait whatever text was collected, so each tip is set inactive
            // through TransferSetActive even when stop or wait reported an error.
            hXTips.ForEach(o => TransferSetActive(o, false));

            WriteLog(GlobleResourceLanguage.GetLanguage(260), errorSb.ToString());

            // This uses IsNullOrEmpty, so whitespace-only error text counts as failure here, while
            // the home and move methods test IsNullOrWhiteSpace and treat it as success.
            return string.IsNullOrEmpty(errorSb.ToString()) ? 0 : 1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetPosition(HXTip hXTip)
        {
            lock (IKhWjvpx0k)
            {
                return 0;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetZPosition(HXTip hXTip)
        {
            float position = 0f;
            lock (IKhWjvpx0k)
            {
                try
                {
                    // First throws when AxisCollect has no Z axis. That exception, like any from
                    // the device read, is caught below and becomes -1, leaving the axis fields
                    // unchanged.
                    HXAxis hXAxis = GetZHXAxis();
                    position = soconDevice.GetPosition(hXAxis.AxisId);
                    hXAxis.Position = position; // 更新机械轴位置信息
                    // The timestamp and the IsPositionUpdated flag are set only after the device
                    // read has succeeded.
                    hXAxis.PositionUpdateTime = DateTime.Now;
                    hXAxis.IsPositionUpdated = true;
                    return 0;
                }

                catch (Exception ex)
                {
                    return -1;
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetYPosition(HXTip hXTip)
        {
            float position = 0f;
            lock (IKhWjvpx0k)
            {
                try
                {
                    HXAxis hXAxis = GetYHXAxis();
                    position = soconDevice.GetPosition(hXAxis.AxisId);
                    hXAxis.Position = position;
                    hXAxis.PositionUpdateTime = DateTime.Now;
                    hXAxis.IsPositionUpdated = true;
                    return 0;
                }

                catch (Exception ex)
                {
                    return -1;
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetXPosition(HXTip hXTip)
        {
            float position = 0f;
            lock (IKhWjvpx0k)
            {
                try
                {
                    HXAxis hXAxis = GetHXAxis();
                    position = soconDevice.GetPosition(hXAxis.AxisId);
                    hXAxis.Position = position;
                    hXAxis.PositionUpdateTime = DateTime.Now;
                    hXAxis.IsPositionUpdated = true;
                    return 0;
                }
                catch (Exception ex)
                {
                    return -1;
                }
            }
        }

        /// <summary>
        /// 控制取放架平台回到原点复位信息确认
        /// </summary>
        /// <param name="hXTip"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int HomeX(HXTip hXTip)
        {
            if (!_connected)
            {
                return -1;
            }

            HXAxis hXTipHomeX = GetHXAxis();

            var errmsg = new StringBuilder();

            // Passes HomeSpeed, then HomeSpeed/5 twice, so a HomeSpeed of 50 gives 50, 10 and 10.
            // The remaining literals go to the device as written.
            errmsg.Append(soconDevice?.Home(
                hXTipHomeX.AxisId,
                Convert.ToSingle(hXTipHomeX.HomeParam.HomeSpeed),
                Convert.ToSingle(hXTipHomeX.HomeParam.HomeSpeed) / 5f,
                Convert.ToSingle(hXTipHomeX.HomeParam.HomeSpeed) / 5f,
                30000f,
                100,
                100,
                40,
                AlarmSettings.None,
                false,
                true,
                64));
            errmsg.Append(soconDevice?.WaitActionDone(hXTipHomeX.AxisId, 10000));
            // Position is reset to 0 after the wait whether or not error text came back, so the
            // stored value reflects a finished home only if the device reported none.
            hXTipHomeX.Position = 0f;

            WriteLog(GlobleResourceLanguage.GetLanguage(4864), errmsg.ToString());
            if (!string.IsNullOrWhiteSpace(errmsg.ToString()))
            {
                return -1;
            }
            return 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int MoveAbsX(HXTip hXTip, float position, int speedRatio = 100)
        {
            if (!_connected)
            {
                return -1;
            }

            var errmsg = new StringBuilder();
            HXAxis hXAxis = GetHXAxis();
            // A zero or negative ratio falls back to 20. With GlobalSpeed 50 and MaxSpeed 200 the
            // speed becomes 50*0.01*200*20*0.01 = 20.
            if (speedRatio <= 0)
            {
                speedRatio = 20;
            }
            float speed = GetGlobalSpeed(hXAxis, speedRatio);

            errmsg.Append(soconDevice?.MoveAbs(hXAxis.AxisId, position, speed, AlarmSettings.None));
            errmsg.Append(soconDevice?.WaitActionDone(hXAxis.AxisId, 10000));
            // Stores the commanded target rather than a value read back from the device;
            // GetXPosition is the call that reads the axis position from the device.
            hXAxis.Position = position;

            WriteLog(GlobleResourceLanguage.GetLanguage(4878), errmsg.ToString());
            if (!string.IsNullOrWhiteSpace(errmsg.ToString()))
            {
                return -1;
            }
            return 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int HomeY(HXTip hXTip)
        {
            if (!_connected)
            {
                return -1;
            }

            HXAxis hXTipHomeY = GetYHXAxis();

            var errmsg = new StringBuilder();

            // This Home call takes a different argument list from the X axis. Only HomeSpeed and
            // one HomeSpeed/5 are derived, and the other literals are sent as written.
            errmsg.Append(soconDevice?.Home(
                hXTipHomeY.AxisId,
                Convert.ToSingle(hXTipHomeY.HomeParam.HomeSpeed),
                Convert.ToSingle(hXTipHomeY.HomeParam.HomeSpeed) / 5f,
                30000f,
                100,
                40,
                AlarmSettings.None,
                false,
                60,
                true,
                false,
                64));
            errmsg.Append(soconDevice?.WaitActionDone(hXTipHomeY.AxisId, 10000));
            hXTipHomeY.Position = 0f;

            WriteLog(GlobleResourceLanguage.GetLanguage(4898), errmsg.ToString());
            if (!string.IsNullOrWhiteSpace(errmsg.ToString()))
            {
                return -1;
            }
            return 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int HomeY(List<HXTip> hXTips)
        {
            return -1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int MoveAbsY(HXTip hXTip, float position, int speedRatio = 100)
        {
            if (!_connected)
            {
                return -1;
            }

            var errmsg = new StringBuilder();
            HXAxis hXAxis = GetYHXAxis();
            if (speedRatio <= 0)
            {
                speedRatio = 20;
            }
            float speed = GetGlobalSpeed(hXAxis, speedRatio);

            // Unlike MoveAbsX, this call passes no AlarmSettings argument.
            errmsg.Append(soconDevice?.MoveAbs(hXAxis.AxisId, position, speed));
            errmsg.Append(soconDevice?.WaitActionDone(hXAxis.AxisId, 10000));
            hXAxis.Position = position;

            WriteLog(GlobleResourceLanguage.GetLanguage(4912), errmsg.ToString());
            if (!string.IsNullOrWhiteSpace(errmsg.ToString()))
            {
                return -1;
            }
            return 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int MoveAbsY(List<HXTip> hXTips, float[] positionArray, int speedRatio = 100)
        {
            return -1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int MoveRelativeY(HXTip hXTip, float distance, int speedRatio = 100)
        {
            return -1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int MoveRelativeY(List<HXTip> hXTips, float[] distanceArray, int speedRatio = 100)
        {
            return -1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        bool CheckValuesEqualsTipCount(List<HXTip> tips)
        {
            // Returns true only when the list holds exactly tipsCount entries and every entry's
            // Count equals base.TipCount. An empty list passes only if tipsCount is 0.
            if (tips.Count != tipsCount) return false;
            var res = tips.TrueForAll(o => o.Count == base.TipCount);

            return res;
        }

        // 获取X机械轴
        [MethodImpl(MethodImplOptions.NoInlining)]
        HXAxis GetHXAxis()
        {
            // First throws InvalidOperationException when no X axis exists. HomeX and MoveAbsX do
            // not catch it, so it reaches their caller, while GetXPosition turns it into -1.
            HXAxis hXAxis = base.AxisCollect.First(o => o.Axis == EnumAxis.X);
            return hXAxis;
        }

        // 获取Y机械轴
        [MethodImpl(MethodImplOptions.NoInlining)]
        HXAxis GetYHXAxis()
        {
            HXAxis hXAxis = base.AxisCollect.First(o => o.Axis == EnumAxis.Y);
            return hXAxis;
        }

        // 获取Z机械轴
        [MethodImpl(MethodImplOptions.NoInlining)]
        HXAxis GetZHXAxis()
        {
            HXAxis hXAxis = base.AxisCollect.First(o => o.Axis == EnumAxis.Z);
            return hXAxis;
        }

        // 获取XYZ机械轴的速度参数
        [MethodImpl(MethodImplOptions.NoInlining)]
        float GetGlobalSpeed(HXAxis hXAxis, int rate = 100)
        {
            // Worked example: GlobalSpeed 50, MaxSpeed 200, rate 100 gives 50 * 0.01 * 200 * 100
            // * 0.01 = 100; both factors are percentages scaling the axis upper limit.
            return DeviceBase.GlobalSpeed * 0.01f * Convert.ToSingle(hXAxis.MotionParam.MaxSpeed) * (float)rate * 0.01f;
        }
    }
}
