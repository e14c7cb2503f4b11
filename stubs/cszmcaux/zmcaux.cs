// Stand-in for the ZMotion controller wrapper cszmcaux.zmcaux (the vendor's P/Invoke class over its
// native library): the ZAux_* calls the cards make, answered by a simulated controller per IP.
using System;
using System.Collections.Generic;

namespace cszmcaux
{
    /// <summary>
    /// ZMotion controller calls. Every call returns 0 when done; a handle that is not open gives
    /// ErrHandle.
    /// </summary>
    public static class zmcaux
    {
        /// <summary>Returned for a handle that is not open (the cards then drop the link).</summary>
        public const int ErrHandle = 3402;

        /// <summary>Returned for an axis or IO number out of range, or a user variable the controller's program does not hold.</summary>
        public const int ErrParam = 2002;

        private static readonly Dictionary<string, SimController> controllers = new Dictionary<string, SimController>();
        private static readonly Dictionary<IntPtr, SimController> handles = new Dictionary<IntPtr, SimController>();
        private static int lastHandle;

        private static int Run(IntPtr handle, int axis, Action<SimController, SimAxis> action)
        {
            lock (controllers)
            {
                SimController c;
                if (!handles.TryGetValue(handle, out c))
                    return ErrHandle;
                if (axis < 0 || axis >= c.Axes.Length)
                    return ErrParam;
                c.Update();
                action(c, c.Axes[axis]);
                return 0;
            }
        }

        /// <summary>
        /// Reads one value of an axis into value; 0 when the call is refused.
        /// </summary>
        private static int Read<T>(IntPtr handle, int axis, Func<SimController, SimAxis, T> get, ref T value)
        {
            T result = default(T);
            int ret = Run(handle, axis, (c, a) => result = get(c, a));
            value = result;
            return ret;
        }

        private static int Io(IntPtr handle, int io, Action<SimController> action)
        {
            return io < 0 || io >= 4096 ? ErrParam : Run(handle, 0, (c, a) => action(c));
        }

        private static int Queue(IntPtr handle, int axis, float value, bool relative, bool datum = false)
        {
            return Run(handle, axis, (c, a) => a.Add(new SimAxis.Segment { Value = value, Relative = relative, Datum = datum, Speed = a.Speed }, SimController.Now, SimController.Now));
        }

        /// <summary>
        /// The user variables the controller at ip holds: the live table, where a test presets what
        /// the controller's program holds (the controller is made if it is not there yet).
        /// </summary>
        public static IDictionary<string, float> UserVarsAt(string ip)
        {
            return ControllerAt(ip).UserVars;
        }

        /// <summary>
        /// Drives an input of the controller at ip, as the wiring would (the controller is made if
        /// it is not there yet).
        /// </summary>
        public static void SetInputAt(string ip, int index, bool on)
        {
            ControllerAt(ip).Inputs[index] = on;
        }

        private static SimController ControllerAt(string ip)
        {
            lock (controllers)
            {
                SimController c;
                return controllers.TryGetValue(ip, out c) ? c : controllers[ip] = new SimController();
            }
        }

        /// <summary>
        /// Any non-empty address opens at once here and gets a simulated controller, made on first
        /// use, and each open gives a new handle. The real call fails when no controller answers at
        /// that address.
        /// </summary>
        public static int ZAux_OpenEth(string ipaddr, out IntPtr phandle)
        {
            phandle = IntPtr.Zero;
            if (string.IsNullOrEmpty(ipaddr))
                return ErrHandle;
            lock (controllers)
            {
                SimController c;
                if (!controllers.TryGetValue(ipaddr, out c))
                    controllers[ipaddr] = c = new SimController();
                phandle = new IntPtr(++lastHandle);
                handles[phandle] = c;
            }
            return 0;
        }

        public static int ZAux_Close(IntPtr handle)
        {
            lock (controllers)
                return handles.Remove(handle) ? 0 : ErrHandle;
        }

        public static int ZAux_Direct_GetIn(IntPtr handle, int ionum, ref uint piValue)
        {
            bool on = false;
            int ret = Io(handle, ionum, c => on = c.In(ionum));
            piValue = on ? 1u : 0u;
            return ret;
        }

        public static int ZAux_Direct_GetInMulti(IntPtr handle, int startio, int endio, int[] piValue)
        {
            return Io(handle, endio, c =>
            {
                for (int i = startio; i <= endio; i++)
                {
                    int bit = i - startio;
                    if (c.In(i))
                        piValue[bit / 32] |= 1 << (bit % 32);
                    else
                        piValue[bit / 32] &= ~(1 << (bit % 32));
                }
            });
        }

        public static int ZAux_Direct_GetOp(IntPtr handle, int ionum, ref uint piValue)
        {
            bool on = false;
            int ret = Io(handle, ionum, c => on = c.Outputs[ionum]);
            piValue = on ? 1u : 0u;
            return ret;
        }

        public static int ZAux_Direct_SetOp(IntPtr handle, int ionum, uint iValue)
        {
            return Io(handle, ionum, c => c.Outputs[ionum] = iValue != 0);
        }

        public static int ZAux_Direct_SetInvertIn(IntPtr handle, int ionum, int bifInvert)
        {
            return Io(handle, ionum, c => c.InvertIn[ionum] = bifInvert != 0);
        }

        public static int ZAux_Direct_GetUserVar(IntPtr handle, string pVarName, ref float pfValue)
        {
            float value = 0;
            bool held = false;
            int ret = Run(handle, 0, (c, a) => held = c.UserVars.TryGetValue(pVarName, out value));
            pfValue = value;
            return ret != 0 || held ? ret : ErrParam;
        }

        public static int ZAux_Direct_SetUserVar(IntPtr handle, string pVarName, float fValue)
        {
            return Run(handle, 0, (c, a) => c.UserVars[pVarName] = fValue);
        }

        public static int ZAux_Direct_SetDatumIn(IntPtr handle, int iaxis, int iValue) => Run(handle, iaxis, (c, a) => a.DatumIn = iValue);

        public static int ZAux_Direct_SetFwdIn(IntPtr handle, int iaxis, int iValue) => Run(handle, iaxis, (c, a) => a.FwdIn = iValue);

        public static int ZAux_Direct_SetRevIn(IntPtr handle, int iaxis, int iValue) => Run(handle, iaxis, (c, a) => a.RevIn = iValue);

        public static int ZAux_Direct_SetAlmIn(IntPtr handle, int iaxis, int iValue) => Run(handle, iaxis, (c, a) => a.AlmIn = iValue);

        public static int ZAux_Direct_SetAtype(IntPtr handle, int iaxis, int iValue) => Run(handle, iaxis, (c, a) => a.Atype = iValue);

        public static int ZAux_Direct_SetInvertStep(IntPtr handle, int iaxis, int iValue) => Run(handle, iaxis, (c, a) => a.InvertStep = iValue);

        public static int ZAux_Direct_SetAxisEnable(IntPtr handle, int iaxis, int iValue) => Run(handle, iaxis, (c, a) => a.Enable = iValue);

        public static int ZAux_Direct_GetAxisEnable(IntPtr handle, int iaxis, ref int piValue) => Read(handle, iaxis, (c, a) => a.Enable, ref piValue);

        public static int ZAux_Direct_SetUnits(IntPtr handle, int iaxis, float fValue) => Run(handle, iaxis, (c, a) => a.Units = fValue);

        public static int ZAux_Direct_SetSpeed(IntPtr handle, int iaxis, float fValue) => Run(handle, iaxis, (c, a) => a.Speed = fValue);

        public static int ZAux_Direct_SetAccel(IntPtr handle, int iaxis, float fValue) => Run(handle, iaxis, (c, a) => a.Accel = fValue);

        public static int ZAux_Direct_SetDecel(IntPtr handle, int iaxis, float fValue) => Run(handle, iaxis, (c, a) => a.Decel = fValue);

        public static int ZAux_Direct_SetFastDec(IntPtr handle, int iaxis, float fValue) => Run(handle, iaxis, (c, a) => a.FastDec = fValue);

        public static int ZAux_Direct_SetCreep(IntPtr handle, int iaxis, float fValue) => Run(handle, iaxis, (c, a) => a.Creep = fValue);

        public static int ZAux_Direct_SetLspeed(IntPtr handle, int iaxis, float fValue) => Run(handle, iaxis, (c, a) => a.Lspeed = fValue);

        public static int ZAux_Direct_SetSramp(IntPtr handle, int iaxis, float fValue) => Run(handle, iaxis, (c, a) => a.Sramp = fValue);

        public static int ZAux_Direct_SetRsLimit(IntPtr handle, int iaxis, float fValue) => Run(handle, iaxis, (c, a) => a.RsLimit = fValue);

        public static int ZAux_Direct_SetFsLimit(IntPtr handle, int iaxis, float fValue) => Run(handle, iaxis, (c, a) => a.FsLimit = fValue);

        public static int ZAux_Direct_SetForceSpeed(IntPtr handle, int iaxis, float fValue) => Run(handle, iaxis, (c, a) => a.ForceSpeed = fValue);

        public static int ZAux_Direct_SetStartMoveSpeed(IntPtr handle, int iaxis, float fValue) => Run(handle, iaxis, (c, a) => a.StartMoveSpeed = fValue);

        public static int ZAux_Direct_SetEndMoveSpeed(IntPtr handle, int iaxis, float fValue) => Run(handle, iaxis, (c, a) => a.EndMoveSpeed = fValue);

        public static int ZAux_Direct_SetCornerMode(IntPtr handle, int iaxis, int iValue) => Run(handle, iaxis, (c, a) => a.CornerMode = iValue);

        public static int ZAux_Direct_SetMerge(IntPtr handle, int iaxis, int iValue) => Run(handle, iaxis, (c, a) => a.Merge = iValue);

        public static int ZAux_Direct_SetDecelAngle(IntPtr handle, int iaxis, float fValue) => Run(handle, iaxis, (c, a) => a.DecelAngle = fValue);

        public static int ZAux_Direct_SetStopAngle(IntPtr handle, int iaxis, float fValue) => Run(handle, iaxis, (c, a) => a.StopAngle = fValue);

        public static int ZAux_Direct_SetFullSpRadius(IntPtr handle, int iaxis, float fValue) => Run(handle, iaxis, (c, a) => a.FullSpRadius = fValue);

        public static int ZAux_Direct_SetZsmooth(IntPtr handle, int iaxis, float fValue) => Run(handle, iaxis, (c, a) => a.Zsmooth = fValue);

        public static int ZAux_Direct_GetDpos(IntPtr handle, int iaxis, ref float pfValue) => Read(handle, iaxis, (c, a) => a.Dpos, ref pfValue);

        public static int ZAux_Direct_GetMpos(IntPtr handle, int iaxis, ref float pfValue) => Read(handle, iaxis, (c, a) => a.Mpos, ref pfValue);

        public static int ZAux_Direct_SetDpos(IntPtr handle, int iaxis, float fValue) => Run(handle, iaxis, (c, a) => a.SetDpos(fValue, SimController.Now));

        public static int ZAux_Direct_SetMpos(IntPtr handle, int iaxis, float fValue) => Run(handle, iaxis, (c, a) => a.SetMpos(fValue, SimController.Now));

        public static int ZAux_Direct_GetIfIdle(IntPtr handle, int iaxis, ref int piValue) => Read(handle, iaxis, (c, a) => a.IsIdle ? 1 : 0, ref piValue);

        public static int ZAux_Direct_GetAxisStatus(IntPtr handle, int iaxis, ref int piValue) => Read(handle, iaxis, (c, a) => c.Status(iaxis), ref piValue);

        public static int ZAux_Direct_Single_MoveAbs(IntPtr handle, int iaxis, float fDistance) => Queue(handle, iaxis, fDistance, false);

        public static int ZAux_Direct_Single_Move(IntPtr handle, int iaxis, float fDistance) => Queue(handle, iaxis, fDistance, true);

        public static int ZAux_Direct_Single_Vmove(IntPtr handle, int iaxis, int idir) => Run(handle, iaxis, (c, a) => a.Jog(idir, SimController.Now));

        /// <summary>
        /// The mode argument is ignored in this stub, so every mode just stops the axis. In the
        /// real library, the mode chooses which moves are cancelled, such as the current move, the
        /// buffered ones, or all of them.
        /// </summary>
        public static int ZAux_Direct_Single_Cancel(IntPtr handle, int iaxis, int imode) => Run(handle, iaxis, (c, a) => a.Stop(SimController.Now));

        /// <summary>
        /// The mode argument is ignored here as well, and every axis of the controller is stopped
        /// the same way. In the real library, the mode chooses the kind of stop, as it does for a
        /// single cancel.
        /// </summary>
        public static int ZAux_Direct_Rapidstop(IntPtr handle, int imode)
        {
            return Run(handle, 0, (c, a) =>
            {
                foreach (SimAxis axis in c.Axes)
                    axis.Stop(SimController.Now);
            });
        }

        public static int ZAux_Direct_MovePause(IntPtr handle, int iaxis, int imode) => Run(handle, iaxis, (c, a) => a.Pause(SimController.Now));

        public static int ZAux_Direct_MoveResume(IntPtr handle, int iaxis) => Run(handle, iaxis, (c, a) => a.Resume(SimController.Now));

        /// <summary>
        /// The homing mode is ignored in this stub, and only one datum segment is queued on the
        /// axis. In the real library, the mode chooses the homing sequence the controller runs.
        /// </summary>
        public static int ZAux_Direct_Single_Datum(IntPtr handle, int iaxis, int imode) => Queue(handle, iaxis, 0, false, true);

        /// <summary>
        /// The low speed and the datum offset are ignored in this stub, and only the high speed is
        /// set on the datum segment. The real call uses both of them in its homing run.
        /// </summary>
        public static int ZAux_Direct_UserDatum(IntPtr handle, int iaxis, int imode, float highSpeed, float lowSpeed, float datumOffset)
        {
            return Run(handle, iaxis, (c, a) => a.Add(new SimAxis.Segment { Datum = true, Speed = highSpeed }, SimController.Now, SimController.Now));
        }

        public static int ZAux_Direct_Base(IntPtr handle, int imaxaxises, int[] piAxislist)
        {
            return Run(handle, 0, (c, a) => c.BaseAxes = (int[])piAxislist.Clone());
        }

        public static int ZAux_Direct_MoveAbs(IntPtr handle, int imaxaxises, int[] piAxislist, float[] pfDisancelist) => Linear(handle, imaxaxises, piAxislist, pfDisancelist, false);

        public static int ZAux_Direct_Move(IntPtr handle, int imaxaxises, int[] piAxislist, float[] pfDisancelist) => Linear(handle, imaxaxises, piAxislist, pfDisancelist, true);

        /// <summary>
        /// The Sp form runs the same as the plain absolute move here, at the axis's own speed. In
        /// the real library, the Sp moves run at the force speed instead.
        /// </summary>
        public static int ZAux_Direct_MoveAbsSp(IntPtr handle, int imaxaxises, int[] piAxislist, float[] pfDisancelist) => Linear(handle, imaxaxises, piAxislist, pfDisancelist, false);

        private static int Linear(IntPtr handle, int count, int[] axes, float[] values, bool relative)
        {
            for (int i = 0; i < count; i++)
            {
                if (axes[i] < 0 || axes[i] >= 128)
                    return ErrParam;
            }
            return Run(handle, 0, (c, a) => c.MoveLinear(axes, values, relative));
        }

        /// <summary>
        /// When the moves buffered so far on the base axis end, the second axis moves by fdist.
        /// </summary>
        public static int ZAux_Direct_MoveASynmove(IntPtr handle, uint iaxis, uint iaxis2, float fdist, int ifsp)
        {
            if (iaxis2 >= 128)
                return ErrParam;
            return Run(handle, (int)iaxis, (c, a) =>
            {
                SimAxis other = c.Axes[iaxis2];
                a.Add(new SimAxis.Segment { Relative = true, Trigger = at => other.Add(new SimAxis.Segment { Value = fdist, Relative = true, Speed = other.Speed }, at, SimController.Now) }, SimController.Now, SimController.Now);
            });
        }

        public static int ZAux_BusCmd_SDORead(IntPtr handle, uint slot, uint node, uint index, uint subindex, uint type, ref int value, uint reserved)
        {
            int read = 0;
            int ret = Run(handle, 0, (c, a) => c.Sdo.TryGetValue(slot + ":" + node + ":" + index + ":" + subindex, out read));
            value = read;
            return ret;
        }

        /// <summary>
        /// The type argument is ignored in this stub, and the whole int is stored under the key.
        /// The real call uses the type to set the size and kind of the data it writes to the drive
        /// object.
        /// </summary>
        public static int ZAux_BusCmd_SDOWrite(IntPtr handle, uint slot, uint node, uint index, uint subindex, uint type, int value)
        {
            return Run(handle, 0, (c, a) => c.Sdo[slot + ":" + node + ":" + index + ":" + subindex] = value);
        }

        /// <summary>Clears the drive alarm of a bus axis: the soft-limit flags drop.</summary>
        public static int ZAux_BusCmd_DriveClear(IntPtr handle, uint iaxis, int mode)
        {
            return Run(handle, (int)iaxis, (c, a) => a.SoftLimitHitP = a.SoftLimitHitN = false);
        }

        public static int ZAux_BusCmd_SetDatumOffpos(IntPtr handle, uint iaxis, float fValue) => Run(handle, (int)iaxis, (c, a) => a.DatumOffpos = fValue);

        /// <summary>
        /// The home mode is ignored here, as in the single-axis datum, and only one datum segment
        /// is queued. In the real library, the mode picks the drive's homing method.
        /// </summary>
        public static int ZAux_BusCmd_Datum(IntPtr handle, uint iaxis, uint homemode) => Queue(handle, (int)iaxis, 0, false, true);

        public static int ZAux_BusCmd_GetHomeStatus(IntPtr handle, uint iaxis, ref uint homestatus) => Read(handle, (int)iaxis, (c, a) => a.HomeStatus, ref homestatus);
    }
}
