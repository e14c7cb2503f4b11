/*
 * Holds one pipetting channel's settings and last state as mutable properties, with fresh
 * parameter objects created for each tip. The threshold properties are not stored separately: they
 * read and write AspirateParam or DispenseParam, so both names stay in step. Clear replaces only
 * TipState and leaves settings and parameter objects alone. The Set methods each write one
 * property, and the nested types group heights, limits, Z, speed, liquid-level, rate and start
 * values. MIX_TIP is static, so every tip instance sees the same shared value.
 */
using System.Collections.Generic;

namespace DriverLibrary
{
    /// <summary>
    /// A pipetting channel (tip) of a tips driver: identity, switches, parameters and state.
    /// </summary>
    public class HXTip
    {
        public int Id { get; set; }

        /// <summary>Channel id the device is addressed with.</summary>
        public int TipId { get; set; }

        public int AxisId { get; set; }

        public int RoleCode { get; set; }

        /// <summary>
        /// UserTipNo writes Name and TipNo together. Assigning Name directly leaves TipNo as it
        /// was, so the two can then differ.
        /// </summary>
        public string Name { get; set; }

        public string Caption { get; set; }

        /// <summary>The channel is in use (loaders that have no such setting leave it on).</summary>
        public bool Enable { get; set; } = true;

        /// <summary>
        /// Defaults to false, unlike Enable, which starts true.
        /// </summary>
        public bool Visible { get; set; }

        /// <summary>The mount check is asked of the device.</summary>
        public bool IsCheckTip { get; set; }

        public bool IsCheckAspirate { get; set; }

        /// <summary>Uses disposable tips.</summary>
        public bool IsDiti { get; set; }

        public bool LiqDetEnable { get; set; }

        public int LiqDecSens { get; set; }

        public int LiqDetSpeed { get; set; }

        public int LiqDecType { get; set; }

        /// <summary>Usable volume of the tip.</summary>
        public float UeVolume { get; set; }

        public float ChannelPosOffsetX { get; set; }

        public float ChannelPosOffsetY { get; set; }

        public float ChannelPosOffsetZ { get; set; }

        /// <summary>
        /// Created with each tip so callers can read its fields without a null check. Clear swaps
        /// in a new instance rather than resetting this one.
        /// </summary>
        public HXTipState TipState { get; set; } = new HXTipState();

        /// <summary>
        /// The threshold properties further down go through this object. Assigning another instance
        /// changes what EmptyThreshhold, BlockThreshhold and FoamThreshhold return. Assigning null
        /// makes those accessors throw a NullReferenceException.
        /// </summary>
        public HXAspirateParam AspirateParam { get; set; } = new HXAspirateParam();

        /// <summary>
        /// Backs DispenseEmptyThreshhold and DispenseBlockThreshhold in the same way, with the same
        /// null hazard if it is replaced by null.
        /// </summary>
        public HXDispenseParam DispenseParam { get; set; } = new HXDispenseParam();

        public RateParam FedRate { get; set; } = new RateParam();

        public StartParam StartS { get; set; } = new StartParam();

        public float AccelValue { get; set; }

        public float AccelTime { get; set; }

        public float DecelValue { get; set; }

        public float DecelTime { get; set; }

        public float StopFlagError { get; set; }

        public float MachanicalGain { get; set; }

        public float StopSVal { get; set; }

        public float StopLower { get; set; }

        public int HuGeS_Reg { get; set; }

        public int HuGeS_Reg_Bit { get; set; }

        public float HuGeS_Val { get; set; }

        /// <summary>
        /// A float named index, separate from the int Index property further down. Nothing in this
        /// class links the two values.
        /// </summary>
        public float index { get; set; }

        public bool Act_X { get; set; }

        public bool Nocycle { get; set; }

        public bool NoStop { get; set; }

        public float StartVelocity { get; set; }

        public float MaxVelocity { get; set; }

        public float StopVelocity { get; set; }

        /// <summary>Gantry axes of the tip (XYZ driver).</summary>
        public HXAxis XAxis { get; set; }

        /// <summary>
        /// Unlike the parameter objects, the axes have no initializer, so they stay null until
        /// assigned.
        /// </summary>
        public HXAxis YAxis { get; set; }

        public HXAxis ZAxis { get; set; }

        public bool IsTipInited { get; set; }

        /// <summary>Settings of the SOCON SCM4 and XYZ drivers' tip files.</summary>
        public string Description { get; set; }

        public int OrderingHXtip { get; set; }

        public int CardID { get; set; }

        public int NodeID { get; set; }

        public int ZAxisID { get; set; }

        public int PLAxisID { get; set; }

        public int TAxisID { get; set; }

        public int TipIndex { get; set; }

        /// <summary>Channel number of the head (SCM4: Y axis Multid + 10, Z axis Multid + 20).</summary>
        public int Multid { get; set; }

        /// <summary>
        /// The int Index; the float property spelled index is a different member.
        /// </summary>
        public int Index { get; set; }

        public int Count { get; set; }

        public int InitialMode { get; set; }

        public int LiqDecMode { get; set; }

        public int SideDrop { get; set; }

        public int PassageIndex { get; set; }

        public int StationCodeIndex { get; set; }

        public int AxisIndex { get; set; }

        public int OverPush { get; set; }

        public int TimeOut { get; set; }

        public int FinishPoint { get; set; }

        /// <summary>
        /// Written together with Name by UserTipNo.
        /// </summary>
        public string TipNo { get; set; }

        public string TrayNo { get; set; }

        public string StationCode { get; set; }

        public string XStationCode { get; set; }

        public string YStationCode { get; set; }

        public string TipType { get; set; }

        public string TipWhole { get; set; }

        public bool ExternControlEnable { get; set; }

        public bool LiquidDetectEnable { get; set; }

        public bool PressureDetectEnable { get; set; }

        public bool BubbleDetectEnable { get; set; }

        public bool ClotDetectEnable { get; set; }

        public bool IsCheckDispense { get; set; }

        public bool AZ1Home { get; set; }

        public float TransferYseparationDistance { get; set; }

        public float StartYDistance { get; set; }

        public float YSetOffset { get; set; }

        public float YOffset { get; set; }

        public float ZoffSetMin { get; set; }

        public float ZoffSetMax { get; set; }

        public float MaxOffset { get; set; }

        public float PressDownLenth { get; set; }

        public float ChgScrewPraA { get; set; }

        public float ChgScrewPraB { get; set; }

        public float BurstAddHeigth { get; set; }

        public float HomeOffSet { get; set; }

        public float TheoreticalTravelSpeed { get; set; }

        public float HomePosition { get; set; }

        public float SpeedXY_Initial { get; set; }

        public float ProcessXOffset { get; set; }

        public float ProcessYOffset { get; set; }

        public float ProcessZOffset { get; set; }

        public float ProcessAOffset { get; set; }

        public float SinglePaiTime { get; set; }

        public float InRange { get; set; }

        public float OutRange { get; set; }

        public float TipToRange { get; set; }

        public float TipMinRange { get; set; }

        public float TipMaxRange { get; set; }

        public float SafeRange { get; set; }

        public float SampleSafeRange { get; set; }

        public float TipRange { get; set; }

        public float Volume { get; set; }

        public float PreVolume { get; set; }

        /// <summary>
        /// Has no initializer, so it starts at the enum's zero value, UnProbe.
        /// </summary>
        public TipFluidResult FluidDetect { get; set; }

        /// <summary>Plunger motor settings sent to the channel.</summary>
        public float ForceSpeedHigh { get; set; }

        public float ForceSpeedInit { get; set; }

        public float MoveSpeedHigh { get; set; }

        public float MoveSpeedInit { get; set; }

        public float Current { get; set; }

        public float IdleCurrent { get; set; }

        public float Jerk { get; set; }

        public float MaxSpeed { get; set; }

        public float Min_Acc { get; set; }

        public float Min_Dec { get; set; }

        public int ActDecelerateStopEnable { get; set; }

        public float Hysteresis { get; set; }

        public float PostPloughOffset { get; set; }

        /// <summary>Check thresholds last written to the channel (those of AspirateParam and DispenseParam).</summary>
        public float EmptyThreshhold { get => AspirateParam.EmptyThreshhold; set => AspirateParam.EmptyThreshhold = value; }

        /// <summary>
        /// Shares storage with AspirateParam.BlockThreshhold. For example, setting BlockThreshhold
        /// to 5 makes AspirateParam.BlockThreshhold read 5, and the reverse also holds.
        /// </summary>
        public float BlockThreshhold { get => AspirateParam.BlockThreshhold; set => AspirateParam.BlockThreshhold = value; }

        /// <summary>
        /// Also forwards to AspirateParam. The dispense side has no foam counterpart here.
        /// </summary>
        public float FoamThreshhold { get => AspirateParam.FoamThreshhold; set => AspirateParam.FoamThreshhold = value; }

        /// <summary>
        /// Maps to DispenseParam.EmptyThreshhold, not the aspirate one. EmptyThreshhold and
        /// DispenseEmptyThreshhold therefore hold independent values.
        /// </summary>
        public float DispenseEmptyThreshhold { get => DispenseParam.EmptyThreshhold; set => DispenseParam.EmptyThreshhold = value; }

        /// <summary>
        /// Forwards to DispenseParam.BlockThreshhold, independent of BlockThreshhold.
        /// </summary>
        public float DispenseBlockThreshhold { get => DispenseParam.BlockThreshhold; set => DispenseParam.BlockThreshhold = value; }

        /// <summary>
        /// Each tip gets its own Point3D, so changing X, Y or Z in place affects only this tip.
        /// </summary>
        public Point3D Coordinate { get; set; } = new Point3D();

        public Point3D Distance { get; set; } = new Point3D();

        /// <summary>
        /// ZPara and SpeedPara are created with each tip and start with all fields at zero.
        /// </summary>
        public ZParam ZPara { get; set; } = new ZParam();

        public SpeedParam SpeedPara { get; set; } = new SpeedParam();

        /// <summary>
        /// A fresh LiquidLevelInfo whose IsUpdated starts false and UpdatedTime starts at
        /// DateTime.MinValue.
        /// </summary>
        public LiquidLevelInfo LiquidLevel { get; set; } = new LiquidLevelInfo();

        /// <summary>Sets the tip's number, the name users address it by.</summary>
        public void UserTipNo(string tipNo)
        {
            // TipNo is assigned first and Name gets the same reference. Passing null clears both.
            Name = TipNo = tipNo;
        }

        /// <summary>Name of the tip's axis in the driver's AxisCollect.</summary>
        public string AxisName { get; set; }

        /// <summary>Axis the channel is locked to (its own TipId when it moves alone).</summary>
        public int LockedAxisId { get; set; }

        /// <summary>Device address of the channel.</summary>
        public string Address { get; set; }

        /// <summary>Bit flags of the aspirate check: 1 block, 2 foam, 4 empty.</summary>
        public int AspirateCheckMode { get; set; }

        public float CalRatio { get; set; }

        public float CalOffset { get; set; }

        public float InitialPos { get; set; }

        public float DropDitiPos { get; set; }

        public float DropDitiSpeed { get; set; }

        public float MaxVolume { get; set; }

        /// <summary>Name of the input that tells a tip is mounted.</summary>
        public string TipCheckSign { get; set; }

        /// <summary>Output name(s), comma separated, that drop the tip.</summary>
        public string DropDitiSign { get; set; }

        public float PressureThreshold { get; set; }

        public float PressureSampleTime { get; set; }

        public float PressureFilterLevel { get; set; }

        public float PressureSensitivity { get; set; }

        /// <summary>Tags whose last status is restored after the link opens.</summary>
        public List<HXTag> TagRedirect { get; set; } = new List<HXTag>();

        /// <summary>The mixing tip, chosen by CALLAVIOTips.</summary>
        public static HXTip MIX_TIP { get; set; }

        /// <summary>
        /// Forgets the tip's state (no liquid, nothing known).
        /// </summary>
        public void Clear()
        {
            // The old TipState object is not changed, so a caller still holding it keeps the
            // previous positions. Parameters, thresholds, coordinates and LiquidLevel stay as they
            // were.
            TipState = new HXTipState();
        }

        /// <summary>Dispenser-point settings read by BelbetorTips.</summary>
        public int MSubTime { get; set; }

        public float GlueOffsetX { get; set; }

        public float GlueOffsetY { get; set; }

        public float GlueSize { get; set; }

        public float GluePrecision0 { get; set; }

        public float MiaoDaoWait { get; set; }

        public float TngLengFromGetGlue1 { get; set; }

        public int GlueAxis { get; set; }

        public int DianDiao { get; set; }

        public float ShangTuHuiXi { get; set; }

        public bool FasongWaiBu { get; set; }

        public bool GlueSwitch { get; set; }

        public bool ShowMsg { get; set; }

        public int FzofDipensePointMover { get; set; }

        public bool Switch1 { get; set; }

        public bool Switch2 { get; set; }

        /// <summary>
        /// LiftParam and CutParam are get-only. The instances cannot be replaced, only their
        /// properties changed, for example through the HeightParam setters.
        /// </summary>
        public HeightParam LiftParam { get; } = new HeightParam();

        public HeightParam CutParam { get; } = new HeightParam();

        /// <summary>
        /// The Set methods from here down each store their argument in the named property.
        /// SetParam3 and SetParam4 are the only ones that convert the value.
        /// </summary>
        public void SetMSubTime(int value) => MSubTime = value;

        public void SetGlueOffsetX(float value) => GlueOffsetX = value;

        public void SetGlueOffsetY(float value) => GlueOffsetY = value;

        public void SetGlueSize(float value) => GlueSize = value;

        /// <summary>
        /// Writes GluePrecision0, despite the lower-case spelling of the method name.
        /// </summary>
        public void SetgluePrecision0(float value) => GluePrecision0 = value;

        public void SetMiaoDaoWait(float value) => MiaoDaoWait = value;

        public void SettngLengFromGetGlue1(float value) => TngLengFromGetGlue1 = value;

        public void SetGlueAxis(int value) => GlueAxis = value;

        public void SetDianDiao(int value) => DianDiao = value;

        public void SetShangTuHuiXi(float value) => ShangTuHuiXi = value;

        /// <summary>
        /// Param1, Param2 and Param5 are float properties and take the value as given.
        /// </summary>
        public void SetParam1(float value) => Param1 = value;

        public void SetParam2(float value) => Param2 = value;

        /// <summary>
        /// Param3 is an int, so the cast truncates toward zero: 2.9 stores 2 and -2.9 stores -2. A
        /// NaN or a value outside the int range does not give a meaningful number.
        /// </summary>
        public void SetParam3(float value) => Param3 = (int)value;

        /// <summary>
        /// Same truncation as SetParam3, into the int Param4.
        /// </summary>
        public void SetParam4(float value) => Param4 = (int)value;

        public void SetParam5(float value) => Param5 = value;

        public void SetFasongWaiBu(bool value) => FasongWaiBu = value;

        public void SetGlueSwitch(bool value) => GlueSwitch = value;

        public void SetShowMsg(bool value) => ShowMsg = value;

        public void SetFzofDipensePointMover(int value) => FzofDipensePointMover = value;

        public void SetSwitch1(bool value) => Switch1 = value;

        public void SetSwitch2(bool value) => Switch2 = value;

        /// <summary>Detection-point settings read by CALLAVIOTips.</summary>
        public int BCID { get; set; }

        public int BCState { get; set; }

        /// <summary>
        /// Get-only like LiftParam, so each tip keeps its own Temperature and Height instances for
        /// its whole life.
        /// </summary>
        public LimitParam Temperature { get; } = new LimitParam();

        public LimitParam Height { get; } = new LimitParam();

        public float YZ { get; set; }

        public float CF { get; set; }

        public float MinP { get; set; }

        public float MaxP { get; set; }

        public float MinM { get; set; }

        public float MaxM { get; set; }

        public float MinNd { get; set; }

        public float MaxNd { get; set; }

        public float Param1 { get; set; }

        public float Param2 { get; set; }

        /// <summary>
        /// Param3 and Param4 are int while their setters take float, which is why those two setters
        /// cast.
        /// </summary>
        public int Param3 { get; set; }

        public int Param4 { get; set; }

        public float Param5 { get; set; }

        /// <summary>
        /// Param6 to Param9 are plain properties with no Set method in this class.
        /// </summary>
        public float Param6 { get; set; }

        public string Param7 { get; set; }

        public string Param8 { get; set; }

        public string Param9 { get; set; }

        /// <summary>
        /// Heights of a dispenser point (lift and cut).
        /// </summary>
        public class HeightParam
        {
            public float QiGe { get; set; }

            public float BHuYH { get; set; }

            public float DXuGaoSD { get; set; }

            public float GlueGaoDu { get; set; }

            public float SafeHeight { get; set; }

            public float CutLine { get; set; }

            public float RuleHeight2 { get; set; }

            public float CaliperThickness { get; set; }

            /// <summary>
            /// Each HeightParam setter stores its argument in the property of the same name, with
            /// no range check.
            /// </summary>
            public void SetQiGe(float value) => QiGe = value;

            public void SetBHuYH(float value) => BHuYH = value;

            public void SetDXuGaoSD(float value) => DXuGaoSD = value;

            public void SetGlueGaoDu(float value) => GlueGaoDu = value;

            public void SetSafeHeight(float value) => SafeHeight = value;

            public void SetCutLine(float value) => CutLine = value;

            public void SetRuleHeight2(float value) => RuleHeight2 = value;

            public void SetCaliperThickness(float value) => CaliperThickness = value;
        }

        /// <summary>
        /// A value with its limits and warning limits.
        /// </summary>
        public class LimitParam
        {
            /// <summary>
            /// Nothing here enforces Min &lt;= Max, Low &lt;= High or that Value lies inside the
            /// limits. All seven values start at 0.
            /// </summary>
            public float Value { get; set; }

            public float Min { get; set; }

            public float Max { get; set; }

            public float Low { get; set; }

            public float High { get; set; }

            public float LowWarning { get; set; }

            public float HighWarning { get; set; }
        }

        /// <summary>
        /// Z heights of a tip.
        /// </summary>
        public class ZParam
        {
            /// <summary>
            /// Plain Z heights with no ordering check between transfer, transport and safe transfer
            /// heights. All start at 0.
            /// </summary>
            public float ZTransferHeight { get; set; }

            public float ZTransportHeight { get; set; }

            public float ZSafeTransferHeight { get; set; }

            public float ScanLength { get; set; }

            public float ZScanLength { get; set; }
        }

        /// <summary>
        /// Z speed limits of a tip.
        /// </summary>
        public class SpeedParam
        {
            /// <summary>
            /// Separate from the tip's own MaxSpeed and MaxVelocity properties; nothing copies
            /// values between them.
            /// </summary>
            public float MaxSpeed { get; set; }

            public float MaxAcceleration { get; set; }

            public float MaxVelocity { get; set; }
        }

        /// <summary>
        /// Liquid level last read by a tip.
        /// </summary>
        public class LiquidLevelInfo
        {
            /// <summary>
            /// Nothing in this class moves Pos into LastPos or sets IsUpdated, so whoever writes a
            /// new level must keep the three consistent.
            /// </summary>
            public float LastPos { get; set; }

            public float Pos { get; set; }

            public bool IsUpdated { get; set; }

            /// <summary>
            /// Left at DateTime.MinValue until a writer sets it, so a MinValue time means the level
            /// was never recorded.
            /// </summary>
            public System.DateTime UpdatedTime { get; set; }
        }

        /// <summary>
        /// Feed rate with its limits.
        /// </summary>
        public class RateParam
        {
            /// <summary>
            /// The limits are stored only. Orig and SVal are not clamped to LowerLimit and
            /// UpperLimit here.
            /// </summary>
            public float Orig { get; set; }

            public float UpperLimit { get; set; }

            public float LowerLimit { get; set; }

            public float Minutiae { get; set; }

            public float SVal { get; set; }
        }

        /// <summary>
        /// Start value with its limits.
        /// </summary>
        public class StartParam
        {
            /// <summary>
            /// Value is not checked against UpperLimit or LowerLimit.
            /// </summary>
            public float Value { get; set; }

            public float UpperLimit { get; set; }

            public float LowerLimit { get; set; }
        }
    }
}
