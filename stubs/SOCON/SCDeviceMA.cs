// Stands in for the SOCON pipette SDK (SOCON.API): the multi-axis head object (SCM4 head with its
// channels' Y and Z axes, and the XYZ gantry), over the same simulated head as SCDevice.
using System.Collections.Generic;
using System.Linq;
using SOCON.API.Utility;

namespace SOCON.API
{
    /// <summary>
    /// A pipette head with its own axes: axis 11-19 is channel (id - 10)'s Y, 21-29 channel (id - 20)'s Z,
    /// and 1, 2, 3 the gantry's X, Y, Z (also named "X", "Y", "Z"). The plunger commands are SCDevice's.
    /// </summary>
    public class SCDeviceMA : SCDevice
    {
        /// <summary>
        /// Number of channels of the head (a cast count); the multi-channel commands use channels 1 to it.
        /// </summary>
        public enum ChannelNumberEnum
        {
        }

        private readonly Dictionary<int, DeviceTypeEnum> devices = new Dictionary<int, DeviceTypeEnum>();

        public ChannelNumberEnum ChannelNumber { get; set; }

        /// <summary>Registers the hardware of a device slot.</summary>
        public void UpdateDevice(int slot, DeviceTypeEnum type)
        {
            devices[slot] = type;
        }

        /// <summary>Sets how the next open reaches the head.</summary>
        public void Connect(e_ConnectType connectType)
        {
            ConnectType = connectType;
        }

        public bool OpenPort(int com, int baud)
        {
            return scapi_CommOpenCom(com, baud);
        }

        public bool Connect(string ip, int port)
        {
            return scapi_CommOpenNet(ip, port);
        }

        public bool SOPAConnect(int com, int baud)
        {
            return scapi_CommOpenCom(com, baud);
        }

        public bool SOPAConnect(string ip, int port)
        {
            return scapi_CommOpenNet(ip, port);
        }

        public string ReadVersion(int tipId)
        {
            return SOPAGetVersion(tipId);
        }

        public string SOPAGetId(int tipId)
        {
            return SOPAGetVersion(tipId);
        }

        /// <summary>Drops a link that did not answer.</summary>
        public void CheckConnect()
        {
            head = null;
        }

        public void ClosePort()
        {
            head = null;
        }

        public void DisConnect()
        {
            head = null;
        }

        public void Disconnect()
        {
            head = null;
        }

        public void SOPADisconnect()
        {
            head = null;
        }

        public void Dispose()
        {
            head = null;
        }

        public void UnInit()
        {
            head = null;
        }

        /// <summary>Stops every action (simulated actions have ended already).</summary>
        public void Stop()
        {
        }

        /// <summary>Stops a channel or one of its axes.</summary>
        public new string Stop(int id)
        {
            return base.Stop(id >= 10 ? id % 10 : id);
        }

        public string Stop(List<int> ids)
        {
            return string.Concat(ids.Select(Stop));
        }

        /// <summary>Waits for a channel or one of its axes.</summary>
        public new string WaitActionDone(int id, int timeout)
        {
            return base.WaitActionDone(id >= 10 ? id % 10 : id, timeout);
        }

        public string WaitActionDone(int id)
        {
            return WaitActionDone(id, 10000);
        }

        /// <summary>Magnet limits of the channels, in channel order.</summary>
        public string SOPALimitMag(float[] limits)
        {
            string err = "";
            for (int i = 0; i < limits.Length; i++)
                err += SetParam(i + 1, nameof(SOPALimitMag), limits[i].ToString());
            return err;
        }

        /// <summary>Initialises the plunger of a channel: it holds nothing.</summary>
        public string SOPAInitial(int tipId, int mode)
        {
            SimChannel ch = Channel(tipId, out string err);
            if (ch != null)
                ch.Volume = 0;
            return err;
        }

        public string SOPAInitialByMult(int mode)
        {
            return ForEachChannel(id => SOPAInitial(id, mode));
        }

        public string dos_INITIAL(int tipId, float speed)
        {
            return SOPAInitial(tipId, 0);
        }

        public string InitSOPA(int tipId, float speed)
        {
            return SOPAInitial(tipId, 0);
        }

        /// <summary>Sends the plunger home and draws back <paramref name="suckback"/>.</summary>
        public string SOPAReset(int tipId, int maxSpeed, int startSpeed, int acc, float suckback)
        {
            string err = SOPAReset(tipId, maxSpeed, startSpeed, acc, suckback, false, 10, 3, 0, 0);
            if (err == "")
                Channel(tipId, out _).Volume = suckback;
            return err;
        }

        public string SOPAResetByMult(float speed, float startSpeed, float acc, float position)
        {
            return ForEachChannel(id => SOPAReset(id, speed, startSpeed, acc, position, false, 10, 3, 0, 0));
        }

        /// <summary>Aspirates; with follow-up the Z axis <paramref name="zId"/> goes down by the distance.</summary>
        public string Aspirate(int tipId, float volume, int maxSpeed, int startSpeed, int acc, int zId, bool isFollowup, bool check, float followupSpeed, float followupDistance)
        {
            string err = Aspirate(tipId, volume, maxSpeed, startSpeed, acc, check);
            if (err == "" && isFollowup)
                err = MoveAxis(zId, Position(zId) + followupDistance);
            return err;
        }

        public string AspirateWithZ(int tipId, float volume, int maxSpeed, int startSpeed, int acc, int zId, bool isFollowup, bool check, bool p8 = false, float followupSpeed = 0, float followupDistance = 0, float p11 = 0, float p12 = 0, bool p13 = false, float p14 = 0)
        {
            return Aspirate(tipId, volume, maxSpeed, startSpeed, acc, zId, isFollowup, check, followupSpeed, followupDistance);
        }

        public string AspirateByMult(float volume, int maxSpeed, int startSpeed, int acc, bool isFollowup, bool check, float followupSpeed, float followupDistance, bool p8)
        {
            return ForEachChannel(id => Aspirate(id, volume, maxSpeed, startSpeed, acc, id + FOLLOW_DEVICE_Z_BASE, isFollowup, check, followupSpeed, followupDistance));
        }

        public string AspirateSOCA(int tipId, float volume, float maxSpeed, float startSpeed, float acc, bool foam, bool check, bool block, float emptyValue, float blockValue, float foamValue, int levelMode, float probeSpeed, int p13, int timeout, float p15, float vLimit)
        {
            return Aspirate(tipId, volume, (int)maxSpeed, (int)startSpeed, (int)acc, check);
        }

        public string AspirateSOCA(int tipId, float volume, float maxSpeed, float startSpeed, float acc, bool check, bool p6, bool p7, float p8, int p9, int timeout, float p11, float p12)
        {
            return Aspirate(tipId, volume, (int)maxSpeed, (int)startSpeed, (int)acc, check);
        }

        public string Dispense(int tipId, float volume, int maxSpeed, int startSpeed, int acc, float suckback)
        {
            return Dispense(tipId, volume, maxSpeed, startSpeed, acc, suckback, 9000, 7000, 30, false, 0, 0, 5000, 100);
        }

        public string DispenseByMult(float volume, int maxSpeed, int startSpeed, int acc, float suckback, int p5, int p6, bool isFollowup, float followupSpeed, float followupDistance)
        {
            return ForEachChannel(id => DispenseWithZ(id, volume, maxSpeed, startSpeed, acc, suckback, p5, p6, 30, false, 0, id + FOLLOW_DEVICE_Z_BASE, isFollowup, followupSpeed, followupDistance));
        }

        public bool IsTipMounted(int tipId)
        {
            return CheckTipIsMounted(tipId);
        }

        public bool ReadCerr(int tipId)
        {
            return CheckTipIsMounted(tipId);
        }

        /// <summary>Ejects the tips of every channel that holds one.</summary>
        public string DropDitiByMult()
        {
            return ForEachChannel(id => CheckTipIsMounted(id) ? DropDiti(id) : "");
        }

        /// <summary>
        /// Picks up a tip: the axis goes down to <paramref name="position"/> and back to <paramref name="safePosition"/>.
        /// </summary>
        public string GetDiTi(int axis, float position, float safePosition, float speed, bool p4, bool p5, bool p6, int p7)
        {
            SimChannel ch = Channel(axis % 10, out string err);
            if (ch == null)
                return err;
            ch.TipMounted = true;
            return MoveAxis(axis, safePosition);
        }

        /// <summary>
        /// Lowers the Z axis <paramref name="zId"/> from <paramref name="startPos"/> towards <paramref name="maxPos"/>
        /// and stops it at the liquid surface of channel <paramref name="tipId"/>; refused with no tip or no liquid in reach.
        /// </summary>
        public string LiqDet(int zId, float moveSpeed, float detSpeed, float startPos, float maxPos, int coefficient, int type, int tipId, float speed, int mode, int time)
        {
            SimChannel ch = Channel(tipId, out string err);
            if (ch == null)
                return err;
            if (!ch.TipMounted)
                return Refuse(tipId, "T1:1003", "no tip");
            if (ch.LiquidSurface < startPos || ch.LiquidSurface > maxPos)
            {
                MoveAxis(zId, maxPos);
                return Refuse(tipId, "L1:1004", "no liquid found");
            }
            return MoveAxis(zId, ch.LiquidSurface);
        }

        public string LiqDetByMult(float moveSpeed, float detSpeed, float startPos, float maxPos, int coefficient, int type, int mode, float speed, int time)
        {
            return ForEachChannel(id => LiqDet(id + FOLLOW_DEVICE_Z_BASE, moveSpeed, detSpeed, startPos, maxPos, coefficient, type, id, speed, mode, time));
        }

        /// <summary>Z of the channel's liquid surface as last found, in µm.</summary>
        public string GetZAxisLiquidPosE(int tipId)
        {
            SimChannel ch = Channel(tipId, out _);
            return ch == null ? "" : (ch.Z * 1000).ToString();
        }

        public string ReadActLastPos(int tipId)
        {
            return GetZAxisLiquidPosE(tipId);
        }

        public float GetY(int axis)
        {
            return Position(axis);
        }

        public float GetZ(int axis)
        {
            return Position(axis);
        }

        public float GetPosition(int axis)
        {
            return Position(axis);
        }

        /// <summary>Homes an axis: it stands at 0.</summary>
        public string InitX(int axis, float highSpeed, float speed, float pulses, float acc, int p5, int p6, int p7, int timeout, bool p9, bool p10, int mode)
        {
            return MoveAxis(axis, 0);
        }

        public string InitY(int axis, float highSpeed, float speed, float p3, int p4, int p5, int p6, bool p7, int p8, bool p9, bool p10, int p11)
        {
            return MoveAxis(axis, 0);
        }

        public string InitZ(int axis, float highSpeed, float speed, float p3, int p4, int p5, int p6, bool p7, bool p8, bool p9, int p10)
        {
            return MoveAxis(axis, 0);
        }

        public string Home(int axis, float speed, float creepSpeed, float p3, float p4, int p5, int p6, int p7, AlarmSettings alarm, bool p9, bool p10, int p11)
        {
            return MoveAxis(axis, 0);
        }

        public string Home(int axis, float speed, float creepSpeed, float p3, int p4, int p5, AlarmSettings alarm, bool p7, int p8, bool p9, bool p10, int p11)
        {
            return MoveAxis(axis, 0);
        }

        public string MoveOrigin(int axis, float speed, float creepSpeed, int p3, int p4, int p5, float acc, bool p7, bool p8, bool p9, int p10)
        {
            return MoveAxis(axis, 0);
        }

        public string MoveOrigin(int axis, float speed, float creepSpeed, float p3, int p4, int p5, int p6, int p7, float acc, bool p9, bool p10, int p11)
        {
            return MoveAxis(axis, 0);
        }

        public string MoveTo(int axis, float speed, float creepSpeed, int p3, int p4, int p5, float acc, bool p7, int p8, bool p9, bool p10, int p11)
        {
            return MoveAxis(axis, 0);
        }

        public string SCXYZ_Home(string axisName, float speed, float creepSpeed, int p3, int p4, int p5, int power, bool p7, bool p8, bool p9, int p10)
        {
            return MoveAxis(AxisOf(axisName), 0);
        }

        /// <summary>Moves an axis to <paramref name="position"/>.</summary>
        public string MoveTo(int axis, float position, float speed)
        {
            return MoveAxis(axis, position);
        }

        public string MoveY(int axis, float position, float speed)
        {
            return MoveAxis(axis, position);
        }

        public string MoveZ(int axis, float position, float speed, bool p3, bool p4)
        {
            return MoveAxis(axis, position);
        }

        public string ZMove(int axis, float position, float speed)
        {
            return MoveAxis(axis, position);
        }

        public string MoveX(int axis, float position, float speed, AlarmSettings alarm)
        {
            return MoveAxis(axis, position);
        }

        public string MoveAbs(int axis, float position, float speed, AlarmSettings alarm = null)
        {
            return MoveAxis(axis, position);
        }

        /// <summary>Moves the "x" (gantry X), "y" or "z" axis of channel <paramref name="tipId"/>.</summary>
        public string Move(int tipId, float position, float speed, string axis)
        {
            int id = AxisOf(axis);
            return MoveAxis(id == 1 ? 1 : tipId + (id - 1) * 10, position);
        }

        public string MoveZByMult(float position, float speed)
        {
            return ForEachChannel(id => MoveAxis(id + FOLLOW_DEVICE_Z_BASE, position));
        }

        public string SCXYZ_MoveAbs(string axisName, float position, float speed, AlarmSettings alarm)
        {
            return MoveAxis(AxisOf(axisName), position);
        }

        public string SCXYZ_MoveAbsWaitInPos(string axisName, float position, float speed)
        {
            return MoveAxis(AxisOf(axisName), position);
        }

        /// <summary>
        /// Picks up tips: goes down to <paramref name="position"/>, where every channel of the head takes a tip,
        /// and ends at <paramref name="endPosition"/>.
        /// </summary>
        public string SCXYZ_MoveAbsWaitInPos(string axisName, float position, float endPosition, float speed, bool p4, bool p5, bool p6, int p7)
        {
            string err = MoveAxis(AxisOf(axisName), endPosition);
            if (err == "")
                foreach (SimChannel ch in head.Channels.Values)
                    ch.TipMounted = true;
            return err;
        }

        /// <summary>Waits for a gantry axis to stand in position.</summary>
        public string SCXYZ_HomeCurrentPosition(int axis, int timeout)
        {
            return head == null ? Refuse(axis, "E1:1000", "not connected") : "";
        }

        public string SCXYZ_HomeCurrentPosition(string axisName, int timeout)
        {
            return SCXYZ_HomeCurrentPosition(AxisOf(axisName), timeout);
        }

        public string SCXYZ_Stop(int axis)
        {
            return SCXYZ_HomeCurrentPosition(axis, 0);
        }

        /// <summary>Spaces the channels' Y axes: channel 1 at <paramref name="start"/>, each next one <paramref name="distance"/> further.</summary>
        public string StartMove(float start, float speed, float distance)
        {
            return ForEachChannel(id => MoveAxis(id + 10, start + (id - 1) * distance));
        }

        /// <summary>Spaces the channels' Y axes by the given gaps.</summary>
        public string StartMove(float start, float speed, float[] distances)
        {
            return ForEachChannel(id => MoveAxis(id + 10, start + distances.Take(id - 1).Sum()));
        }

        /// <summary>Homes the two arm axes.</summary>
        public string StartMove(float speed1, float creep1, float acc1, int p3, int p4, float speed2, float creep2, float acc2, int p8, int p9, int axis1, int axis2, int p12, int p13)
        {
            return MoveAxis(axis1, 0) + MoveAxis(axis2, 0);
        }

        /// <summary>Sends every channel's Z axis to <paramref name="position"/>.</summary>
        public string StartMove(float position)
        {
            return MoveZByMult(position, 0);
        }

        /// <summary>Sends every plunger home to <paramref name="position"/>.</summary>
        public string StartMove(float speed, float startSpeed, float acc, float position)
        {
            return SOPAResetByMult(speed, startSpeed, acc, position);
        }

        public string UpdateCheckEmptyParam(int tipId, string value) { return SetParam(tipId, nameof(UpdateCheckEmptyParam), value); }

        public string UpdateCheckStuckParam(int tipId, string value) { return SetParam(tipId, nameof(UpdateCheckStuckParam), value); }

        public string UpdateCheckFoamParam(int tipId, string value) { return SetParam(tipId, nameof(UpdateCheckFoamParam), value); }

        public string SetEmptyCheckThreshold(int tipId, string value) { return SetParam(tipId, nameof(SetEmptyCheckThreshold), value); }

        public string SetBlockCheckThreshold(int tipId, string value) { return SetParam(tipId, nameof(SetBlockCheckThreshold), value); }

        public string SetCerrParEmpty(int tipId, string value) { return SetParam(tipId, nameof(SetCerrParEmpty), value); }

        public string SetCerrParSuckPress(int tipId, string value) { return SetParam(tipId, nameof(SetCerrParSuckPress), value); }

        public string SetCerrParFoam(int tipId, string value) { return SetParam(tipId, nameof(SetCerrParFoam), value); }

        public string SetCerrParOutputEmpty(int tipId, string value) { return SetParam(tipId, nameof(SetCerrParOutputEmpty), value); }

        public string SetCerrParOutputPress(int tipId, string value) { return SetParam(tipId, nameof(SetCerrParOutputPress), value); }

        public string SetDispenseEmptyThreshhold(int tipId, string value) { return SetParam(tipId, nameof(SetDispenseEmptyThreshhold), value); }

        public string SetDispenseBlockThreshhold(int tipId, string value) { return SetParam(tipId, nameof(SetDispenseBlockThreshhold), value); }

        public string SetSpeedHighInPower(int tipId, string value) { return SetParam(tipId, nameof(SetSpeedHighInPower), value); }

        public string SetSpeedInitInPower(int tipId, string value) { return SetParam(tipId, nameof(SetSpeedInitInPower), value); }

        public string SetSpeedHighInLoose(int tipId, string value) { return SetParam(tipId, nameof(SetSpeedHighInLoose), value); }

        public string SetSpeedInitInLoose(int tipId, string value) { return SetParam(tipId, nameof(SetSpeedInitInLoose), value); }

        public string SetPowerLockIPhase(int tipId, string value) { return SetParam(tipId, nameof(SetPowerLockIPhase), value); }

        public string SetPowerUnLockIPhase(int tipId, string value) { return SetParam(tipId, nameof(SetPowerUnLockIPhase), value); }

        public string SetAxisJerk(int tipId, string value) { return SetParam(tipId, nameof(SetAxisJerk), value); }

        public string SetAxisMaxSpeed(int tipId, string value) { return SetParam(tipId, nameof(SetAxisMaxSpeed), value); }

        public string SetAxisAcceleration(int tipId, string value) { return SetParam(tipId, nameof(SetAxisAcceleration), value); }

        public string SetAxisDeceleration(int tipId, string value) { return SetParam(tipId, nameof(SetAxisDeceleration), value); }

        public string SetActDecelerateStopEnable(int tipId, string value) { return SetParam(tipId, nameof(SetActDecelerateStopEnable), value); }

        public string SetAxisBackClearance(int tipId, string value) { return SetParam(tipId, nameof(SetAxisBackClearance), value); }

        public string SetAxisRunOutDistance(int tipId, string value) { return SetParam(tipId, nameof(SetAxisRunOutDistance), value); }

        public string SetAxisPulsePerMm(int axis, float value) { return SetParam(axis % 10, nameof(SetAxisPulsePerMm), value.ToString()); }

        public string SetAxisHomeOffset(int axis, float value) { return SetParam(axis % 10, nameof(SetAxisHomeOffset), value.ToString()); }

        /// <summary>Writes property <paramref name="index"/> of a channel.</summary>
        public string SetProperty(int tipId, int index, string value) { return SetParam(tipId, "Property" + index, value); }

        public string CloseBuffer(int tipId) { return SetParam(tipId, "Buffer", "0"); }

        public string OpenBuffer(int tipId) { return SetParam(tipId, "Buffer", "1"); }

        public DriverRet SetTipDetectState(int tipId, TipDetectionState state)
        {
            return SetParam(tipId, nameof(TipDetectionState), ((int)state).ToString()) == "" ? DriverRet.DR_OK : DriverRet.DR_FAIL;
        }

        /// <summary>
        /// Runs a command on channels 1 to ChannelNumber (every channel when unset) and joins the replies.
        /// </summary>
        private string ForEachChannel(System.Func<int, string> command)
        {
            if (head == null)
                return Refuse(0, "E1:1000", "not connected");
            return string.Concat(head.Channels.Keys.Where(id => ChannelNumber == 0 || id <= (int)ChannelNumber).ToList().Select(command));
        }

        private static int AxisOf(string name)
        {
            return string.IsNullOrEmpty(name) ? 0 : "XYZ".IndexOf(char.ToUpper(name[0])) + 1;
        }

        private float Position(int axis)
        {
            if (head == null)
                return 0;
            if (axis < 10)
                return head.Axes.TryGetValue(axis, out float p) ? p : 0;
            SimChannel ch = Channel(axis % 10, out _);
            return ch == null ? 0 : axis >= 20 ? ch.Z : ch.Y;
        }

        /// <summary>
        /// Puts an axis at a position; refused when not connected, for an unknown channel, or a Z out of 0..ZMax.
        /// </summary>
        private string MoveAxis(int axis, float position)
        {
            if (head == null)
                return Refuse(axis, "E1:1000", "not connected");
            if (axis < 10)
            {
                head.Axes[axis] = position;
                return "";
            }
            SimChannel ch = Channel(axis % 10, out string err);
            if (ch == null)
                return err;
            if (axis >= 20 && (position < 0 || position > SimChannel.ZMax))
                return Refuse(axis, "M1:1006", "out of range");
            if (axis >= 20)
                ch.Z = position;
            else
                ch.Y = position;
            return "";
        }
    }
}
