/*
 * Runs homing, servo on/off, alarm clearing and pause/resume for named axes on the motion card.
 * Each public method first returns false if the card is not connected, then resolves names through
 * GetAxisByType and adds up card return codes in an int where 0 means success. Homing follows one
 * sequence: zero the position, start the card's homing, wait in IsMoveStop, check every axis for
 * AxisState.IsHome, zero again, then optionally move to _homeOffset and zero there, updating the
 * shared _isHomed flag. XYZHomeMove homes Z alone before X, Y and D. HomeMove homes any list
 * together with soft limits off, and switches them back on when it returns after starting homing.
 */
using DriverLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace DriverManager
{
    public partial class AxesComp : ComponentBase, IDisposable
    {
        #region 重定义方法
        /// <summary>
        /// Z must home successfully before X, Y and D start; _isEMGStop is checked before each of
        /// the two phases.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool XYZHomeMove(string XName, string YName, string ZName, string DName)
        {
            if (!card.Connected) return false;

            // Each card call adds its code to ret, so the sum stays 0 only while the calls return
            // 0.
            int ret = 0;
            HXAxis axis1 = GetAxisByType(XName);
            HXAxis axis2 = GetAxisByType(YName);
            HXAxis axis3 = GetAxisByType(ZName);
            HXAxis axis4 = GetAxisByType(DName);
            List<HXAxis> homeAxes = new List<HXAxis>();
            bool _isHoming = false;

            if (_isEMGStop) return false;
            //Z轴先单独回零
            homeAxes.Add(axis3);
            //回零前先把位置清零
            ret += card.SetPosition(axis3, 0.0f, 3);
            // Z is disabled and the code waits 300 ms before the home command is issued.
            ret += card.EnableAxis(axis3, false);
            Thread.Sleep(300);
            // Plain assignment replaces the sum, so only HomeMove's own code decides this check.
            ret = card.HomeMove(axis3, 60);
            if (ret != 0) return false;
            if (!IsMoveStop(homeAxes.ToArray(), out _isHoming, 60, 500, false))
            {
                // Z times out without reporting homing-in-progress: Z is not confirmed at home, so
                // the homed flag is cleared and the method fails.
                _isHomed = false;
                return false;
            }
            // If the wait reports homing still in progress, the method fails and leaves _isHomed
            // unchanged.
            if (_isHoming) return false;
            // Every axis in the list must report IsHome, or homing counts as failed.
            bool _isHomeFail = homeAxes.Exists(c => !c.AxisState.IsHome);
            if (_isHomeFail) return false;
            Thread.Sleep(1000);
            ret += card.SetPosition(axis3, 0.0f, 3);
            if (ret != 0) return false;
            // With a home offset, Z moves there and is zeroed again, so that spot becomes 0. For
            // example, offset 5 moves Z to 5, then sets its position to 0.
            if (axis3._homeOffset != 0f)
            {
                ret += MoveAbsSingleSync(axis3.AxisName, axis3._homeOffset, 20, true, 60) ? 0 : -1;
                if (ret != 0) return false;
                Thread.Sleep(1000);
                ret += card.SetPosition(axis3, 0.0f, 3);
                if (ret != 0) return false;
            }

            //将XYD轴加入集合
            homeAxes.Clear();
            // The list is reused for the second phase, which homes X, Y and D together.
            homeAxes.Add(axis1);
            homeAxes.Add(axis2);
            homeAxes.Add(axis4);
            if (_isEMGStop) return false;
            //回零前先把位置清零
            ret += card.SetPosition(axis1, 0.0f, 3);
            ret += card.SetPosition(axis2, 0.0f, 3);
            ret += card.SetPosition(axis4, 0.0f, 3);
            ret += card.EnableAxis(axis1, false);
            ret += card.EnableAxis(axis2, false);
            ret += card.EnableAxis(axis4, false);
            Thread.Sleep(300);
            //轴同时回零时
            ret += card.HomeMove(axis1, 60);
            ret += card.HomeMove(axis2, 60);
            ret += card.HomeMove(axis4, 60);
            // Here a timeout only adds -1 and does not return at once. _isHomed then becomes false
            // at the next check, and the method goes on to return false.
            ret += IsMoveStop(homeAxes.ToArray(), out _isHoming, 60, 500, false) ? 0 : -1;
            if (_isHoming) return false;
            _isHomeFail = homeAxes.Exists(c => !c.AxisState.IsHome);
            if (_isHomeFail) return false;
            _isHomed = ret == 0;
            Thread.Sleep(1000);
            foreach (var homeAxis in homeAxes)
            {
                ret += card.SetPosition(homeAxis, 0.0f, 3);
            }
            //获取偏移不为0的轴
            List<HXAxis> offSetAxis = homeAxes.FindAll(c => c._homeOffset != 0f);
            if (offSetAxis.Count > 0)
            {
                // All offset axes move in one call; names and offsets come from offSetAxis in the
                // same order, so they stay paired.
                ret += MoveAbsSingleSync(offSetAxis.Select(c => c.AxisName), offSetAxis.Select(c => c._homeOffset).ToArray(), 20, true, 60) ? 0 : -1;
                if (ret != 0) return false;
                Thread.Sleep(1000);
                //轴回零完成后设置到回零位置
                foreach (var homeAxis in offSetAxis)
                {
                    ret += card.SetPosition(homeAxis, 0.0f, 3);
                }
                if (ret != 0) return false;
            }
            // Servos are switched back on only on this path. Each earlier return leaves the homed
            // axes disabled.
            ret += card.EnableAxis(axis1, true);
            ret += card.EnableAxis(axis2, true);
            ret += card.EnableAxis(axis3, true);
            ret += card.EnableAxis(axis4, true);
            // The final flag also counts the enable calls, so an enable failure clears _isHomed.
            _isHomed = ret == 0;
            return ret == 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool HomeMove(IEnumerable<string> axisNames)
        {
            if (!card.Connected) return false;
            // Axes keep the order of axisNames.
            List<HXAxis> homeAxes = axisNames.Select(GetAxisByType).ToList();
            int ret = 0;
            foreach (var homeAxis in homeAxes)
            {
                // Only axes not reporting IsMove are zeroed, but soft limits are switched off for
                // all of them.
                if (!homeAxis.AxisState.IsMove)
                    ret += card.SetPosition(homeAxis, 0.0f, 3);
                ret += card.SetAxisSoftLimit(homeAxis, false);
            }
            System.Threading.Thread.Sleep(100);
            foreach (var homeAxis in homeAxes)
            {
                ret += card.HomeMove(homeAxis, 60);
            }
            // The emergency stop is checked after the home commands are sent; soft limits are
            // restored, but the result of that restore is dropped.
            if (_isEMGStop) { RestoreHomeSoftLimits(homeAxes); return false; }
            bool _isHoming = false;
            // A timeout adds -1, so _isHomed is set false below and the method returns false.
            ret += IsMoveStop(homeAxes.ToArray(), out _isHoming, 60, 500, false) ? 0 : -1;
            if (_isHoming) { RestoreHomeSoftLimits(homeAxes); return false; }

            bool _isHomeFail = homeAxes.Exists(c => !c.AxisState.IsHome);
            if (_isHomeFail) { RestoreHomeSoftLimits(homeAxes); return false; }
            _isHomed = ret == 0;

            System.Threading.Thread.Sleep(1000);
            foreach (var homeAxis in homeAxes)
            {
                ret += card.SetPosition(homeAxis, 0.0f, 3);
            }
            List<HXAxis> offSetAxis = homeAxes.FindAll(c => c._homeOffset != 0f);
            if (offSetAxis.Count > 0)
            {
                // Unlike XYZHomeMove, the result of this offset move is not checked at once;
                // zeroing still runs, and a failure only shows in the final return.
                ret += MoveAbsSingleSync(offSetAxis.Select(c => c.AxisName), offSetAxis.Select(c => c._homeOffset).ToArray(), 80, true, 60) ? 0 : -1;
                System.Threading.Thread.Sleep(1000);
                foreach (var homeAxis in offSetAxis)
                {
                    ret += card.SetPosition(homeAxis, 0.0f, 3);
                }
            }

            System.Threading.Thread.Sleep(100);
            // A failed restore makes the method return false even though _isHomed may already be
            // true.
            ret += RestoreHomeSoftLimits(homeAxes);

            return ret == 0;
        }

        /// <summary>
        /// Switches the soft limits of the homed axes back on; returns the summed card results.
        /// </summary>
        private int RestoreHomeSoftLimits(List<HXAxis> axes)
        {
            // The result is 0 when every SetAxisSoftLimit call returns 0.
            int ret = 0;
            foreach (var axis in axes)
            {
                ret += card.SetAxisSoftLimit(axis, true);
            }
            return ret;
        }

        /// <summary>
        /// 清除伺服警报
        /// </summary>
        /// <param name="axisName">轴名</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ClearAlarm(string axisName)
        {
            if (!card.Connected) return false;
            bool _result;
            HXAxis axis = GetAxisByType(axisName);
            // True only when the card returns 0.
            int ret = card.ClearAxisAlarm(axis);
            _result = ret == 0;
            return _result;
        }

        /// <summary>
        /// 开伺服：
        /// </summary>
        /// <param name="axisName"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SevoOn(string axisName)
        {
            if (!card.Connected) return false;
            bool _result;
            HXAxis axis = GetAxisByType(axisName);
            // Enables the axis servo; true when the card returns 0.
            int ret = card.EnableAxis(axis, true);
            _result = ret == 0;
            return _result;
        }

        /// <summary>
        /// 关电机。
        /// </summary>
        /// <param name="axisName"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SevoOff(string axisName)
        {
            if (!card.Connected) return false;
            bool _result;
            HXAxis axis = GetAxisByType(axisName);
            // Disables the axis servo; true when the card returns 0.
            int ret = card.EnableAxis(axis, false);
            _result = ret == 0;
            return _result;
        }

        /// <summary>
        /// 暂停轴运行
        /// </summary>
        /// <param name="axisName"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool MovePause(string axisName)
        {
            if (!card.Connected) return false;
            bool _result;
            HXAxis axis = GetAxisByType(axisName);
            int ret = 0;
            // If the name resolves to null, no card call is made, ret stays 0 and the method
            // returns true, yet _isPause is still set.
            if (axis != null)
            {
                ret = card.SuspendMove(axis, true);
            }
            _isPause = true;
            _result = ret == 0;

            return _result;
        }

        /// <summary>
        /// 恢复轴运行
        /// </summary>
        /// <param name="axisName"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool MoveResume(string axisName)
        {
            if (!card.Connected) return false;
            bool _result;
            HXAxis axis = GetAxisByType(axisName);
            int ret = 0;
            if (axis != null)
            {
                ret = card.SuspendMove(axis, false);
            }
            // _isPause is cleared whether or not the axis was found.
            _isPause = false;
            _result = ret == 0;
            return _result;
        }
        #endregion
    }
}
