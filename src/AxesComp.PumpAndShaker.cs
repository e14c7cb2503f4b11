/*
 * Drives pump axes and shaker axes on the motion card and reports each operation's success as a
 * bool. Every public method first checks that the card is connected and the emergency-stop flag is
 * clear, then looks up each HXAxis through GetAxisByType. The pump methods split each requested
 * volume into strokes of at most 10000. Around every stroke they switch two digital outputs,
 * chosen by the last digit of the axis name, move the axes to the stroke size, and return them to
 * 0. The shaker methods either spin an axis by velocity for a timed interval, make one long
 * absolute move, or home the axis and move it to an angle. Speeds are scaled against each axis
 * MaxSpeed and DeviceBase.GlobalSpeed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using DriverLibrary;
using System.Timers;
using System.Threading;
using SOCON.API;
using System.Security.Cryptography;
using DataRWDalDrive;
using System.Runtime.CompilerServices;

namespace DriverManager
{
    public partial class AxesComp : ComponentBase, IDisposable
    {
        /// <summary>
        /// Pumps the volumes through the named axes in strokes, pairing volumes[i] with the i-th
        /// axis name. Every name must end in a digit n, which selects outputs 1-(114+n) and
        /// 1-(118+n). Any exception is logged and returns false, including an empty axisNames,
        /// which fails at ElementAt(0). The finally block then switches both outputs of every named
        /// axis off.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool MovePump(IEnumerable<string> axisNames, float[] volumes, int speed)
        {
            try
            {
                if (!card.Connected
                    || _isEMGStop)
                {
                    return false;
                }
                bool result = true;
                // Working copy, so that subtracting consumed strokes leaves the caller's volumes
                // array untouched.
                float[] tempVolumes = new float[volumes.Length];
                List<List<string>> nameGroup = new List<List<string>>();
                List<string> tempAxisNames = new List<string>();
                List<float> tempVer = new List<float>();
                List<string> tempDOs = new List<string>();
                string doNumStr = string.Empty;
                volumes.CopyTo(tempVolumes, 0);

                HXAxis axis0 = GetAxisByType(axisNames.ElementAt(0));
                if (axis0 == null)
                {
                    return false;
                }

                // Speed percentage for MoveAbsSingleSync, taken relative to the first axis's
                // MaxSpeed and divided by the global speed fraction. For example, speed 50,
                // MaxSpeed 100 and GlobalSpeed 50 give 50/100*100/0.5 = 100.
                int per = (int)(((float)speed / axis0.MoveParam.MaxSpeed * 100f / (DeviceBase.GlobalSpeed * 0.01f)));

                for (int i = 0; i < axisNames.Count(); i++)
                {
                    // The last character of the name picks the outputs; a name ending in 2 sets
                    // 1-116 on and 1-120 off.
                    doNumStr = axisNames.ElementAt(i).Substring(axisNames.ElementAt(i).Length - 1);
                    result &= SetDO($"1-{114 + Convert.ToInt32(doNumStr)}", true);
                    result &= SetDO($"1-{118 + Convert.ToInt32(doNumStr)}", false);
                }
                if (!result)
                {
                    LogHelper.Error("出舱关闭提升缸/导正缸失败(-)");
                    return result;
                }

                // Only axes more than 3 away from 0 are sent back to 0 before pumping starts.
                IEnumerable<string> liftingAxes = axisNames.Where(x => Math.Abs(GetAxisByType(x).Position) > 3f);
                if (liftingAxes.Count() > 0)
                {
                    result &= MoveAbsSingleSync(liftingAxes, Enumerable.Repeat(0f, axisNames.Count()).ToArray(), per, false, 60);
                }
                if (!result)
                {
                    LogHelper.Error("出舱移动到点胶准备位(-)");
                    return result;
                }

                // Each pass takes at most 10000 from every axis that still has volume left.
                // Volumes {25000, 4000} give strokes {10000, 4000}, then {10000}, then {5000}.
                // Entries that are zero or negative never move.
                while (tempVolumes.Any(x => x > 0))
                {
                    tempAxisNames.Clear();
                    tempVer.Clear();
                    tempDOs.Clear();
                    for (int i = 0; i < tempVolumes.Length; i++)
                    {
                        if (tempVolumes[i] > 0)
                        {
                            string axisName = axisNames.ElementAt(i);
                            tempAxisNames.Add(axisName);
                            tempDOs.Add(axisName.Substring(axisName.Length - 1));
                            if (tempVolumes[i] > 10000)
                            {
                                tempVer.Add(10000);
                                tempVolumes[i] -= 10000;
                            }
                            else
                            {
                                tempVer.Add(tempVolumes[i]);
                                tempVolumes[i] = 0;
                            }
                        }
                    }

                    for (int i = 0; i < tempDOs.Count(); i++)
                    {
                        result &= SetDO($"1-{114 + Convert.ToInt32(tempDOs[i])}", true);
                        result &= SetDO($"1-{118 + Convert.ToInt32(tempDOs[i])}", false);
                    }
                    if (!result)
                    {
                        LogHelper.Error("出舱关闭提升缸/导正缸失败(-)");
                        return result;
                    }

                    // Final argument for the stroke move: twice the largest stroke divided by
                    // speed, never below 10. A 10000 stroke at speed 50 gives 400.
                    int dLayBoJiang = (int)(tempVer.Max() / speed * 2f);
                    if (dLayBoJiang < 10)
                    {
                        dLayBoJiang = 10;
                    }
                    // Absolute move to the stroke size. Each stroke is measured from the zero
                    // position that the previous pass returned to.
                    result &= MoveAbsSingleSync(tempAxisNames, tempVer.ToArray(), per, false, dLayBoJiang);
                    if (!result)
                    {
                        LogHelper.Error("出舱点胶移动失败(-)");
                        return result;
                    }

                    // The outputs are flipped to the opposite of their stroke-time state before
                    // the axes go back to 0.
                    for (int i = 0; i < tempDOs.Count(); i++)
                    {
                        result &= SetDO($"1-{114 + Convert.ToInt32(tempDOs[i])}", false);
                        result &= SetDO($"1-{118 + Convert.ToInt32(tempDOs[i])}", true);
                    }
                    if (!result)
                    {
                        LogHelper.Error("出舱关闭提升缸/导正缸失败(-)");
                        return result;
                    }

                    // Every named axis is sent back to 0, not only the axes that moved in this
                    // pass, and the same dLayBoJiang value is reused.
                    result &= MoveAbsSingleSync(axisNames, Enumerable.Repeat(0f, axisNames.Count()).ToArray(), per, false, dLayBoJiang);
                    if (!result)
                    {
                        LogHelper.Error("出舱移动到点胶准备位(-)");
                        return result;
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                LogHelper.Error("执行出舱点胶失败(-)", ex);
                return false;
            }
            finally
            {
                // Errors during cleanup are swallowed, so they cannot replace the value or outcome
                // already set by the try or catch block.
                try
                {
                    string doNumStr = string.Empty;
                    bool result = true;
                    for (int i = 0; i < axisNames.Count(); i++)
                    {
                        doNumStr = axisNames.ElementAt(i).Substring(axisNames.ElementAt(i).Length - 1);
                        result &= SetDO($"1-{114 + Convert.ToInt32(doNumStr)}", false);
                        result &= SetDO($"1-{118 + Convert.ToInt32(doNumStr)}", false);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Runs the same stroke sequence as MovePump, but handles the axes in up to two groups, one
        /// group after the other. There is no try/catch or finally here. A failed output or move
        /// does not stop the sequence; it only clears the returned flag, and the outputs are left
        /// in their last state.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool MovePump2(IEnumerable<string> axisNames, float[] volumes, int speed, string axisNamesMoveOffset, float offsetDistance)
        {
            if (!card.Connected
                || _isEMGStop)
            {
                return false;
            }
            bool result = true;
            float[] tempVolumes = null;
            List<List<string>> nameGroup = new List<List<string>>();
            List<string> tempAxisNames = new List<string>();
            List<float> tempVer = new List<float>();
            List<string> tempDOs = new List<string>();
            string doNumStr = string.Empty;
            HXAxis axis0 = GetAxisByType(axisNames.ElementAt(0));
            if (axis0 == null)
            {
                return false;
            }
            int per = (int)(((float)speed / axis0.MoveParam.MaxSpeed * 100f / (DeviceBase.GlobalSpeed * 0.01f)));

            for (int i = 0; i < axisNames.Count(); i++)
            {
                doNumStr = axisNames.ElementAt(i).Substring(axisNames.ElementAt(i).Length - 1);
                result &= SetDO($"1-{114 + Convert.ToInt32(doNumStr)}", true);
                result &= SetDO($"1-{118 + Convert.ToInt32(doNumStr)}", false);
            }
            IEnumerable<string> liftingAxes = axisNames.Where(x => Math.Abs(GetAxisByType(x).Position) > 3f);
            if (liftingAxes.Count() > 0)
            {
                result &= MoveAbsSingleSync(liftingAxes, Enumerable.Repeat(0f, axisNames.Count()).ToArray(), per, false, 60);
            }
            // Names containing 左 form the first group and names containing 右 the second. A name
            // with neither character is never pumped, and a name with both is pumped in both
            // groups.
            List<string> sideAxes = Enumerable.Where(axisNames, p => p.Contains("左")).ToList();
            if (sideAxes?.Count > 0)
            {
                nameGroup.Add(sideAxes);
            }
            sideAxes = Enumerable.Where(axisNames, p => p.Contains("右")).ToList();
            if (sideAxes?.Count > 0)
            {
                nameGroup.Add(sideAxes);
            }

            // i1 is the offset of the current group in volumes. The volumes array must therefore
            // list the first group's entries first, then the second group's, each in axisNames
            // order.
            int i1 = 0;
            foreach (var item in nameGroup)
            {
                axisNames = item;
                tempVolumes = new float[axisNames.Count()];
                Array.Copy(volumes, i1, tempVolumes, 0, tempVolumes.Length);
                while (tempVolumes.Any(x => x > 0))
                {
                    //1. 计算每个轴每步是否运动
                    tempAxisNames.Clear();
                    tempVer.Clear();
                    tempDOs.Clear();
                    for (int i = 0; i < tempVolumes.Length; i++)
                    {
                        if (tempVolumes[i] > 0)
                        {
                            string axisName = axisNames.ElementAt(i);
                            tempAxisNames.Add(axisName);
                            tempDOs.Add(axisName.Substring(axisName.Length - 1));
                            if (tempVolumes[i] > 10000)
                            {
                                tempVer.Add(10000);
                                tempVolumes[i] -= 10000;
                            }
                            else
                            {
                                tempVer.Add(tempVolumes[i]);
                                tempVolumes[i] = 0;
                            }
                        }
                    }
                    for (int i = 0; i < tempDOs.Count(); i++)
                    {
                        result &= SetDO($"1-{114 + Convert.ToInt32(tempDOs[i])}", true);
                        result &= SetDO($"1-{118 + Convert.ToInt32(tempDOs[i])}", false);
                    }
                    // Uses a fixed final argument of 60 regardless of stroke size, unlike the
                    // computed dLayBoJiang in MovePump.
                    result &= MoveAbsSingleSync(tempAxisNames, tempVer.ToArray(), per, false, 60);
                    for (int i = 0; i < tempDOs.Count(); i++)
                    {
                        result &= SetDO($"1-{114 + Convert.ToInt32(tempDOs[i])}", false);
                        result &= SetDO($"1-{118 + Convert.ToInt32(tempDOs[i])}", true);
                    }
                    //移动左右两边到胶嘴准备位
                    result &= MoveAbsSingleSync(axisNames, Enumerable.Repeat(0f, axisNames.Count()).ToArray(), per, false, 60);
                }
                // Advances the offset past this group's entries; for groups of 2 and 3 axes, the
                // second group reads volumes[2..4].
                i1 += tempVolumes.Length;

            }
            return result;
        }

        /// <summary>
        /// Spins the axis by velocity until the stopwatch, which counts only unpaused time, reaches
        /// time seconds, then stops the axis. An emergency stop or axis alarm during the run stops
        /// the axis and returns false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool MoveShaker(string axisName, float speed, float time)
        {
            bool result = false;
            if (!card.Connected)
            {
                return result;
            }
            if (_isEMGStop)
            {
                return result;
            }
            int ret;
            float vel;
            float acc;
            float dec;
            Stopwatch timer;
            bool isMotionDone;

            HXAxis hxAxis = GetAxisByType(axisName);
            if (hxAxis == null)
            {
                return result;
            }

            // The velocity is 360 times speed, capped at MaxSpeed; a speed of 0 becomes 360.
            vel = speed * 360;
            if (vel > hxAxis.MoveParam.MaxSpeed)
            {
                vel = hxAxis.MoveParam.MaxSpeed;
            }
            else if (vel == 0)
            {
                vel = 360;
            }
            // Acceleration and deceleration are each capped at 100 before scaling.
            acc = Math.Min(hxAxis.MoveParam.Acc, 100);
            dec = Math.Min(hxAxis.MoveParam.Dec, 100);

            // Velocity, acceleration and deceleration are divided by GlobalSpeed/100, so the
            // global setting does not scale the shaker; GlobalSpeed 50 doubles the commanded
            // values.
            ret = card.VelMove(hxAxis, 1, vel / (DeviceBase.GlobalSpeed * 0.01f), acc / (DeviceBase.GlobalSpeed * 0.01f), dec / (DeviceBase.GlobalSpeed * 0.01f));
            timer = new Stopwatch();
            // The loop polls every 500 ms, so the run can overshoot time by up to one poll. The
            // do-while always runs at least one full 500 ms sleep, even when time is 0.
            do
            {
                if (_isEMGStop || DeviceBase.IsEMGStop || hxAxis.AxisStatus.IsAlarm)
                {
                    card.StopAxis(hxAxis, 2);
                    return result;
                }
                // While paused, the axis is stopped and the stopwatch halted. On resume, VelMove
                // is reissued and the stopwatch restarts, and VelMove is reissued on every
                // unpaused poll.
                if (_isPause)
                {
                    ret += card.StopAxis(hxAxis, 2);
                    if (timer.IsRunning)
                    {
                        timer.Stop();
                    }
                }
                else
                {
                    ret += card.VelMove(hxAxis, 1, vel / (DeviceBase.GlobalSpeed * 0.01f), acc / (DeviceBase.GlobalSpeed * 0.01f), dec / (DeviceBase.GlobalSpeed * 0.01f));
                    if (!timer.IsRunning)
                    {
                        timer.Start();
                    }
                }
                Thread.Sleep(500);
            }
            while (timer.ElapsedMilliseconds < time * 1000);

            ret += card.StopAxis(hxAxis, 2);
            // Waits for the axis to come to rest, passing 10 and 500. A false return or a set out
            // flag makes the method return false.
            if (!IsMoveStopThreadSafe(ref card, _isEMGStop, _isPause, new HXAxis[] { hxAxis }, out isMotionDone, 10, 500, false))
            {
                return result;
            }
            if (isMotionDone)
            {
                return result;
            }

            // ret is the sum of every card return code, so success requires that sum to be zero.
            result = ret == 0;
            return result;
        }

        /// <summary>
        /// Turns the shaker with one absolute move instead of a timed velocity move. The distance
        /// is the clamped velocity times time, added to the current position.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool MoveShaker2(string axisName, float speed, float time)
        {
            bool result = false;
            if (!card.Connected)
            {
                return result;
            }
            if (_isEMGStop)
            {
                return result;
            }

            HXAxis axis = GetAxisByType(axisName);
            if (axis == null)
            {
                return result;
            }

            float vel;
            float pos;
            int timeout;
            int per;
            int ret;

            bool isCancel = false;

            vel = speed * 360;
            if (vel > axis.MoveParam.MaxSpeed)
            {
                vel = axis.MoveParam.MaxSpeed;
            }
            else if (vel == 0)
            {
                vel = 360;
            }

            // For speed 2 and time 5, vel is 720 and the target is the current position plus 3600.
            pos = vel * time + axis.Position;

            // The wait limit is 60 when time is under 30, otherwise twice the truncated time; time
            // 45.7 gives 90.
            if (time < 30)
            {
                timeout = 60;
            }
            else
            {
                timeout = (int)time * 2;
            }
            // The same percentage as the per formula in MovePump, written differently. Vel 720,
            // MaxSpeed 1440 and GlobalSpeed 50 give 0.5/50*10000 = 100.
            per = (int)(vel / axis.MoveParam.MaxSpeed / DeviceBase.GlobalSpeed * 10000f);

            ret = card.AbsMove(axis, pos, per);

            if (!IsMoveStopThreadSafe(ref card, _isEMGStop, _isPause, new HXAxis[] { axis }, out isCancel, timeout, 500, false))
            {
                return result;
            }
            if (isCancel)
            {
                return result;
            }

            result = ret == 0;
            return result;
        }

        /// <summary>
        /// Move震动盘
        /// </summary>
        /// <param name="speedRadio">速度百分比</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool MoveShaker(string axisName, float angle, int speedRadio = 50)
        {
            bool result = false;
            if (!card.Connected)
            {
                return result;
            }
            if (_isEMGStop)
            {
                return result;
            }
            HXAxis axis = GetAxisByType(axisName);
            if (axis == null)
            {
                return result;
            }

            // The axis is homed first, so angle is reached as an absolute position from home; if
            // homing fails, the move is skipped.
            result = HomeMove(new string[] { axisName });
            if (!result)
            {
                return false;
            }
            // speedRadio is passed as the speed percentage, with 60 as the final argument.
            result = MoveAbsSingleSync(axisName, angle, speedRadio, false, 60);

            return result;
        }
    }
}
