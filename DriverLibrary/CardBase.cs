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
        /// Arc of the X, Y and Z axes from where they stand through the middle point to the end
        /// point, on the circle through the three points, as line moves of at most 10 degrees each.
        /// When the three points lie on a line, one line move to the end point.
        /// </summary>
        public virtual int MoveToXYZCurAsync(HXAxis[] axises, float[] middlePos, float[] endPos, int speedRatio)
        {
            double[] start = CommandPositions(axises);
            double[] toMiddle = new double[3];
            double[] toEnd = new double[3];
            for (int i = 0; i < 3; i++)
            {
                toMiddle[i] = middlePos[i] - start[i];
                toEnd[i] = endPos[i] - start[i];
            }
            // The normal of the plane through the three points: zero when they lie on a line.
            double[] normal = Cross(toMiddle, toEnd);
            double normalSquared = Dot(normal, normal);
            if (normalSquared < 1e-9)
                return MoveAsync_Line_Abs(axises, endPos, speedRatio);

            // The centre of the circle:
            // start + (|toMiddle|^2 toEnd x normal + |toEnd|^2 normal x toMiddle) / (2 |normal|^2).
            double[] acrossEnd = Cross(toEnd, normal);
            double[] acrossMiddle = Cross(normal, toMiddle);
            double[] center = new double[3];
            double[] startFromCenter = new double[3];
            double[] endFromCenter = new double[3];
            for (int i = 0; i < 3; i++)
            {
                center[i] = start[i] + (acrossEnd[i] * Dot(toMiddle, toMiddle) + acrossMiddle[i] * Dot(toEnd, toEnd)) / (2 * normalSquared);
                startFromCenter[i] = start[i] - center[i];
                endFromCenter[i] = endPos[i] - center[i];
            }
            double radius = Math.Sqrt(Dot(startFromCenter, startFromCenter));

            // Two unit vectors in the plane: towards the start, and a quarter turn on, the way the
            // arc goes through the middle point.
            double[] towardsStart = new double[3];
            double[] quarterTurnOn = Cross(normal, startFromCenter);
            for (int i = 0; i < 3; i++)
            {
                towardsStart[i] = startFromCenter[i] / radius;
                quarterTurnOn[i] /= radius * Math.Sqrt(normalSquared);
            }

            // The angle the arc turns from the start to the end point: above 0, up to a whole circle.
            double angle = Math.Atan2(Dot(endFromCenter, quarterTurnOn), Dot(endFromCenter, towardsStart));
            if (angle <= 0)
                angle += 2 * Math.PI;
            int count = (int)Math.Ceiling(angle / (Math.PI / 18));
            int ret = 0;
            for (int step = 1; step <= count && ret == 0; step++)
            {
                double turned = angle * step / count;
                float[] point = new float[3];
                for (int i = 0; i < 3; i++)
                    point[i] = (float)(center[i] + towardsStart[i] * radius * Math.Cos(turned) + quarterTurnOn[i] * radius * Math.Sin(turned));
                ret = MoveAsync_Line_Abs(axises, step == count ? endPos : point, speedRatio);
            }
            return ret;
        }

        /// <summary>
        /// Spiral of the X, Y and Z axes about the center (X, Y) from where they stand: the given
        /// number of circles counterclockwise (any number, fractions too), the radius growing by
        /// pitch each circle while Z rises by height over the whole spiral; as line moves, 36 a
        /// circle.
        /// </summary>
        public virtual int MoveToXYZSpiral(HXAxis[] axises, float[] center, float circles, float pitch, float height, int speedRatio)
        {
            double[] start = CommandPositions(axises);
            double offsetX = start[0] - center[0];
            double offsetY = start[1] - center[1];
            double startRadius = Math.Sqrt(offsetX * offsetX + offsetY * offsetY);
            double startAngle = Math.Atan2(offsetY, offsetX);
            int count = Math.Max(1, (int)Math.Ceiling(circles * 36));
            int ret = 0;
            for (int step = 1; step <= count && ret == 0; step++)
            {
                double done = (double)step / count;
                double radius = startRadius + pitch * circles * done;
                double angle = startAngle + 2 * Math.PI * circles * done;
                float[] point = new float[3];
                point[0] = (float)(center[0] + radius * Math.Cos(angle));
                point[1] = (float)(center[1] + radius * Math.Sin(angle));
                point[2] = (float)(start[2] + height * done);
                ret = MoveAsync_Line_Abs(axises, point, speedRatio);
            }
            return ret;
        }

        /// <summary>The command positions of the X, Y and Z axes, read from the card.</summary>
        private double[] CommandPositions(HXAxis[] axises)
        {
            double[] positions = new double[3];
            for (int i = 0; i < 3; i++)
            {
                GetPosition(axises[i]);
                positions[i] = axises[i].CommandPosition;
            }
            return positions;
        }

        private static double Dot(double[] first, double[] second)
        {
            return first[0] * second[0] + first[1] * second[1] + first[2] * second[2];
        }

        private static double[] Cross(double[] first, double[] second)
        {
            double[] product = new double[3];
            product[0] = first[1] * second[2] - first[2] * second[1];
            product[1] = first[2] * second[0] - first[0] * second[2];
            product[2] = first[0] * second[1] - first[1] * second[0];
            return product;
        }
    }
}
