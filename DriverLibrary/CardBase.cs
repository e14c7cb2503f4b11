using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace DriverLibrary
{
    /// <summary>
    /// Base of the motion cards: their axes, inputs, outputs and no-fly zones, and the card calls.
    /// The arc and the spiral are written here for every card: they move through the card's own
    /// line moves. The other virtuals are the simulator: they succeed without hardware and leave
    /// each axis where it was sent.
    /// </summary>
    public class CardBase : DeviceBase
    {
        private readonly Dictionary<string, float> userVars = new Dictionary<string, float>();

        public ObservableCollection<HXAxis> AxisCollect { get; } = new ObservableCollection<HXAxis>();

        public ObservableCollection<HXDI> DIsCollect { get; } = new ObservableCollection<HXDI>();

        public ObservableCollection<HXDO> DOsCollect { get; } = new ObservableCollection<HXDO>();

        public ObservableCollection<HXNoFlyZone> NoFlyZonesCollect { get; } = new ObservableCollection<HXNoFlyZone>();

        public int AxesCount => AxisCollect.Count;

        public bool IsConnected { get => Connected; set => Connected = value; }

        /// <summary>Whether the heartbeat user variable is written.</summary>
        public bool HeartbeatEnable { get; set; }

        /// <summary>Heartbeat period (ms).</summary>
        public int Heartbeat { get; set; }

        public int TipNum { get; set; }

        /// <summary>Set to stop a running homing.</summary>
        public bool IsStopHome { get; set; }

        /// <summary>
        /// Called once per card class: the cards are listed in the device file, nothing to update.
        /// </summary>
        protected static void UpdateAvailableCardInfoWhenCreate()
        {
        }

        protected void LogError(string message, Exception ex)
        {
            Trace.LogError(message, ex);
        }

        protected void RaiseAlarm(object sender, AlarmEventArgs e) => RaiseAlarmEvent(e);

        protected void OnAlarm(AlarmEventArgs e) => RaiseAlarmEvent(e);

        public virtual int ReadDI(int cardId, float signalInex) => 0;

        public virtual int ReadDIMulti(int cardId, float signalStartIndex, float signalEndIndex) => 0;

        public virtual int ReadDO(int cardId, float signalInex) => 0;

        public virtual int WriteDO(int cardId, float signalInex, bool signal, int delayTime = 0, int delayTimeAfter = 0)
        {
            foreach (HXDO d in DOsCollect.Where(d => d.SignalIndex == signalInex))
                d.Value = signal;
            return 0;
        }

        public virtual int DOInvert(int cardId, float signalInex)
        {
            foreach (HXDO d in DOsCollect.Where(d => d.SignalIndex == signalInex))
                d.Value = !d.Value;
            return 0;
        }

        public virtual int ReadUserVar(int cardId, string varname, out float value)
        {
            userVars.TryGetValue(varname, out value);
            return 0;
        }

        public virtual int WriteUserVar(int cardId, string varname, float value)
        {
            userVars[varname] = value;
            return 0;
        }

        public virtual int ReadSDO(int cardId, uint slot, uint node, uint index, uint subindex, uint type, out int value)
        {
            value = 0;
            return 0;
        }

        public virtual int WriteSDO(int cardId, uint slot, uint node, uint index, uint subindex, uint type, int value) => 0;

        public virtual int SetHomeIO(int cardId, int axisId, float signalInex) => 0;

        public virtual int SetFwdLimitIO(int cardId, int axisId, float signalInex) => 0;

        public virtual int SetRevLimitIO(int cardId, int axisId, float signalInex) => 0;

        public virtual int SetAlarmIO(int cardId, int axisId, float signalInex) => 0;

        public virtual int JogMove(HXAxis axis, int direction, int speedRatio = 100) => 0;

        public virtual int JogMove(HXAxis axis, int direction, float speed, float accel, float decel) => 0;

        public virtual int SetVelocity(HXAxis axis, float speed, float accel, float decel) => 0;

        public virtual int SetVelocity(HXAxis axis, int speedRatio = 100) => 0;

        public virtual int SetVelocitySP(HXAxis axis, int speedRatio = 100) => 0;

        public virtual int SetVelocitySP(HXAxis axis, float forceSpeed, float startSpeed, float endSpeed) => 0;

        public virtual int StopJog(HXAxis axis, int mode = 2) => 0;

        public virtual int MoveAbsAsync(HXAxis axis, float position, int speedRatio = 100)
        {
            axis.Position = axis.CommandPosition = position;
            return 0;
        }

        public virtual int MoveAbsAsync(HXAxis axis, float position, float speed, float accel, float decel) => MoveAbsAsync(axis, position);

        public virtual int MoveRelativeAsync(HXAxis axis, float distance, int speedRatio = 100) => MoveAbsAsync(axis, axis.CommandPosition + distance);

        public virtual int MoveRelativeAsync(HXAxis axis, float distance, float speed, float accel, float decel) => MoveRelativeAsync(axis, distance);

        public virtual int MoveAsync_Line_Abs(HXAxis[] axises, float[] positionArray, int speedRatio = 100)
        {
            for (int i = 0; i < axises.Length; i++)
                MoveAbsAsync(axises[i], positionArray[i]);
            return 0;
        }

        public virtual int MoveAsync_Line_Relative(HXAxis[] axises, float[] positionArray, int speedRatio = 100)
        {
            for (int i = 0; i < axises.Length; i++)
                MoveRelativeAsync(axises[i], positionArray[i]);
            return 0;
        }

        public virtual int MergeMoveAsync_Line_Abs(HXAxis[] axises, float[] positionArray) => MoveAsync_Line_Abs(axises, positionArray);

        public virtual int MoveAsync_Line_Abs_SP(HXAxis[] axises, float[] positionArray, int speedRatio = 100) => MoveAsync_Line_Abs(axises, positionArray);

        /// <summary>Chained press: every axis ends at its safe position.</summary>
        public virtual int MoveASynmoveAsync(HXAxis[] axises, float[] axisPosCurrent, float[] axisPosTrigger, float[] axisPosTarget, float[] axisPosSafe, int[] speedRatio)
        {
            if (axises.Length != axisPosSafe.Length)
                return -1;
            return MoveAsync_Line_Abs(axises, axisPosSafe);
        }

        /// <summary>Chained press with XY offsets: X and Y end shifted by the last offset.</summary>
        public virtual int MoveASynmoveAsync(HXAxis axisX, HXAxis axisY, HXAxis[] axises, float[] axisPosCurrent, float[] axisPosTrigger, float[] axisPosTarget, float[] axisPosSafe, int[] speedRatio, Point3D[] posOffset)
        {
            MoveRelativeAsync(axisX, posOffset[axises.Length - 1].X - posOffset[0].X);
            MoveRelativeAsync(axisY, posOffset[axises.Length - 1].Y - posOffset[0].Y);
            return MoveASynmoveAsync(axises, axisPosCurrent, axisPosTrigger, axisPosTarget, axisPosSafe, speedRatio);
        }

        public virtual int SetMergeParam(HXAxis axis, int cornerMode = 42, int lspeedRatio = 50, float decelAngle = 15, int stopAngle = 45, float fullSpRadius = 1, float zsmooth = 1) => 0;

        public virtual int SetMerge(HXAxis axis, bool status) => 0;

        public virtual int ServoOperation(HXAxis axis, bool servoOn)
        {
            axis.Status.Enabled = servoOn;
            return 0;
        }

        public virtual int ClearAxisAlarm(HXAxis axis)
        {
            axis.Status.HasError = false;
            return 0;
        }

        public virtual int MovePause(HXAxis axis, bool pause)
        {
            axis.Status.IsPause = pause;
            return 0;
        }

        public virtual int SetAxisParam(HXAxis axis) => 0;

        public virtual int SetAxisSoftLimit(HXAxis axis, bool enable) => 0;

        public virtual int HomeMove(HXAxis axis, int timeOut = 60)
        {
            axis.Position = axis.CommandPosition = 0;
            axis.Status.IsHomed = axis.Status.HomeDone = true;
            return 0;
        }

        /// <summary>Moves end at once here: the axis stands still.</summary>
        public virtual int GetAxisStatus(HXAxis axis)
        {
            axis.Status.IsMoving = axis.Status.IsHoming = false;
            axis.Status.IsUpdated = true;
            axis.Status.UpdateTime = DateTime.Now;
            return 0;
        }

        public virtual int GetPosition(HXAxis axis)
        {
            axis.IsPositionUpdated = true;
            axis.PositionUpdateTime = DateTime.Now;
            return 0;
        }

        public virtual int SetPosition(HXAxis axis, float position, int selectedPosType = 3)
        {
            if (selectedPosType % 2 == 1)
                axis.CommandPosition = position;
            if (selectedPosType / 2 == 1)
                axis.Position = position;
            return 0;
        }

        public virtual int StopMove(HXAxis axis, int mode = 2) => 0;

        public virtual int StopMoveAll(int mode = 2) => 0;

        public virtual int IniAxis() => 0;

        public virtual int IniBus() => 0;

        /// <summary>Initial, then Open.</summary>
        public virtual int Init()
        {
            int ret = Initial();
            return ret != 0 ? ret : Open();
        }

        public virtual int InitializeVirtualIO() => IniBus();

        /// <summary>Whether the card library is there to call.</summary>
        public virtual bool LoadDll(bool reload) => true;

        public bool IsCardConfigOK => Connected;

        /// <summary>Run and stop-request flags under the names the axes component uses.</summary>
        public void SetBusy(bool busy) => IsRunning = busy;

        public void SetStop(bool stop) => IsStop = stop;

        public bool IsAxesMoving { get => IsRunning; set => IsRunning = value; }

        public bool IsCancel => IsStop;

        public bool IsWaitStop { get => IsStop; set => IsStop = value; }

        /// <summary>Card calls under the names the axes component uses.</summary>
        public virtual int EnableAxis(HXAxis axis, bool enable) => ServoOperation(axis, enable);

        public virtual int SuspendMove(HXAxis axis, bool pause) => MovePause(axis, pause);

        public virtual int MoveAbsSingleAsync(HXAxis axis, float position, int speedRatio) => MoveAbsAsync(axis, position, speedRatio);

        public virtual int AbsMove(HXAxis axis, float position, int speedRatio) => MoveAbsAsync(axis, position, speedRatio);

        public virtual int MoveRelSingleAsync(HXAxis axis, float distance, int speedRatio) => MoveRelativeAsync(axis, distance, speedRatio);

        public virtual int MergeMoveToXYAsync(HXAxis[] axises, float[] positionArray) => MergeMoveAsync_Line_Abs(axises, positionArray);

        public virtual int MergeMoveToXY(HXAxis[] axises, float[] positionArray, int speedRatio) => MoveAsync_Line_Abs_SP(axises, positionArray, speedRatio);

        public virtual int VelMove(HXAxis axis, int direction, float speed, float accel, float decel) => JogMove(axis, direction, speed, accel, decel);

        public virtual int StopAxis(HXAxis axis, int mode) => StopJog(axis, mode);

        public virtual int UpdateDI(int cardId, float signalIndex) => ReadDI(cardId, signalIndex);

        /// <summary>
        /// Reads whether the axis is enabled into Status.Enabled, which IsServoOn reads. The cards
        /// read it from the controller; here ServoOperation has already recorded it.
        /// </summary>
        public virtual int GetAxisEnabled(HXAxis axis) => 0;

        /// <summary>
        /// Arc from where the axes stand through the middle point to endPos, in short line moves
        /// of at most 10 degrees (one line when the three points lie in a line).
        /// </summary>
        public virtual int MoveToXYZCurAsync(HXAxis[] axises, float[] middlePos, float[] endPos, int speedRatio)
        {
            double[] p = StartOf(axises), u = Sub(Vec(middlePos), p), v = Sub(Vec(endPos), p), w = Cross(u, v);
            double ww = Dot(w, w);
            if (ww < 1e-9)
                return MoveAsync_Line_Abs(axises, endPos, speedRatio);
            // Centre of the circle through the three points, e1/e2 its axes in their plane.
            double[] c = Add(p, Add(Cross(v, w), Dot(u, u) / (2 * ww), Cross(w, u), Dot(v, v) / (2 * ww)));
            double[] r0 = Sub(p, c);
            double radius = Math.Sqrt(Dot(r0, r0));
            double[] e1 = Add(r0, 1 / radius, r0, 0), e2 = Cross(Add(w, 1 / Math.Sqrt(ww), w, 0), e1), re = Sub(Vec(endPos), c);
            double angle = Math.Atan2(Dot(re, e2), Dot(re, e1));
            if (angle <= 0)
                angle += 2 * Math.PI;
            int count = (int)Math.Ceiling(angle / (Math.PI / 18));
            int ret = 0;
            for (int k = 1; k <= count && ret == 0; k++)
            {
                double t = angle * k / count;
                double[] q = Add(c, Add(e1, radius * Math.Cos(t), e2, radius * Math.Sin(t)));
                ret = MoveAsync_Line_Abs(axises, k == count ? endPos : Floats(q, axises.Length), speedRatio);
            }
            return ret;
        }

        /// <summary>
        /// Spiral about the center (X, Y) from where the axes stand: whole circles counterclockwise,
        /// the radius growing by pitch each circle while the third axis rises by height; in short
        /// line moves, 36 a circle.
        /// </summary>
        public virtual int MoveToXYZSpiral(HXAxis[] axises, float[] center, float circles, float pitch, float height, int speedRatio)
        {
            double[] p = StartOf(axises);
            double dx = p[0] - center[0], dy = p[1] - center[1];
            double radius = Math.Sqrt(dx * dx + dy * dy), start = Math.Atan2(dy, dx);
            int count = Math.Max(1, (int)Math.Ceiling(circles * 36));
            int ret = 0;
            for (int k = 1; k <= count && ret == 0; k++)
            {
                double t = (double)k / count, r = radius + pitch * circles * t, a = start + 2 * Math.PI * circles * t;
                double[] q = { center[0] + r * Math.Cos(a), center[1] + r * Math.Sin(a), p[2] + height * t };
                ret = MoveAsync_Line_Abs(axises, Floats(q, axises.Length), speedRatio);
            }
            return ret;
        }

        /// <summary>The command positions of up to three axes, read from the card.</summary>
        private double[] StartOf(HXAxis[] axises)
        {
            double[] p = new double[3];
            for (int i = 0; i < axises.Length && i < 3; i++)
            {
                GetPosition(axises[i]);
                p[i] = axises[i].CommandPosition;
            }
            return p;
        }

        private static double[] Vec(float[] f) => new double[] { f[0], f[1], f.Length > 2 ? f[2] : 0 };

        private static float[] Floats(double[] q, int n) => q.Take(n).Select(x => (float)x).ToArray();

        private static double[] Sub(double[] a, double[] b) => new double[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };

        /// <summary>a * ka + b * kb.</summary>
        private static double[] Add(double[] a, double ka, double[] b, double kb) => new double[] { a[0] * ka + b[0] * kb, a[1] * ka + b[1] * kb, a[2] * ka + b[2] * kb };

        private static double[] Add(double[] a, double[] b) => Add(a, 1, b, 1);

        private static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];

        private static double[] Cross(double[] a, double[] b) => new double[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
    }
}
