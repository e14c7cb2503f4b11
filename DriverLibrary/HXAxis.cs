using System;

namespace DriverLibrary
{
    /// <summary>
    /// A motion axis of a card: its ids, parameters and last read state.
    /// </summary>
    public class HXAxis
    {
        /// <summary>
        /// Speeds and accelerations of moves (one set, read under the names of each card).
        /// </summary>
        public class MotionParams
        {
            public float StartSpeed { get; set; }

            public float Speed { get; set; }

            public float Acc { get; set; }

            public float Dec { get; set; }

            public float Jerk { get; set; }

            public float ManualSpeed { get; set; }

            public float ManualAcc { get; set; }

            public float SpeedSP { get; set; }

            public float AccelSP { get; set; }

            public float DecelSP { get; set; }

            public float ForceSpeed { get; set; }

            public float EndSpeed { get; set; }

            public float Accel => Acc;

            public float Decel => Dec;

            public float MaxSpeed { get => Speed; set => Speed = value; }

            public float MaxAcc { get => Acc; set => Acc = value; }

            public float MaxDec { get => Dec; set => Dec = value; }

            /// <summary>Settle time after a move.</summary>
            public float CalmTime { get; set; }

            /// <summary>Names of the SOCON SCM4 tip file.</summary>
            public float Velocity { get => Speed; set => Speed = value; }

            public float Acceleration { get => Acc; set => Acc = value; }

            public float Descelaration { get => Dec; set => Dec = value; }

            public float StopDescelaration { get; set; }

            public float Vel => Speed;

            public float axisSpeed => Speed;

            /// <summary>Jog stop deceleration.</summary>
            public float Jog_d_speed => Dec;

            /// <summary>Jerk settings and ramp times of a tip axis.</summary>
            public float JSFirst { get; set; }

            public float JSSecond { get; set; }

            public float AccelTime { get; set; }

            public float DecelTime { get; set; }
        }

        /// <summary>
        /// Homing parameters.
        /// </summary>
        public class HomeParams
        {
            public int HomeMode { get; set; }

            public float HomeSpeed { get; set; }

            public float HomeCreepSpeed { get; set; }

            public float HomeAcc { get; set; }

            public float HomeDec { get; set; }

            public float HomeOffset { get; set; }

            public float HomeTimeout { get; set; }

            public float HomeVel => HomeSpeed;

            public float HomeVm { get => HomeSpeed; set => HomeSpeed = value; }

            /// <summary>High homing speed.</summary>
            public float HomeVh { get; set; }
        }

        /// <summary>
        /// State read from the card (the bus card's names are the same flags).
        /// </summary>
        public class StatusInfo
        {
            public int StatusValue { get; set; }

            private bool isMoving;

            /// <summary>A poll that sees the axis still also sets IsInPosition.</summary>
            public bool IsMoving
            {
                get => isMoving;
                set
                {
                    isMoving = value;
                    if (!value)
                        IsInPosition = true;
                }
            }

            /// <summary>Cleared by a wait on the axis; set by the next poll that sees it still.</summary>
            public bool IsInPosition { get; set; }

            public bool IsHoming { get; set; }

            public bool IsHomed { get; set; }

            public bool HomeDone { get; set; }

            public bool IsHomeFailed { get; set; }

            public bool HomeCommand { get; set; }

            public bool CheckHomeResult { get; set; }

            public bool IsPause { get; set; }

            public bool Enabled { get; set; }

            public bool FollowErrorWarning { get; set; }

            public bool CommError { get; set; }

            public bool DriverAlarm { get; set; }

            public bool PositiveLimit { get; set; }

            public bool NegativeLimit { get; set; }

            public bool FollowError { get; set; }

            public bool PositiveSoftLimit { get; set; }

            public bool NegativeSoftLimit { get; set; }

            public bool Canceling { get; set; }

            public bool OverSpeed { get; set; }

            public bool PowerError { get; set; }

            public bool AlarmInput { get; set; }

            public bool HasError { get; set; }

            public bool IsUpdated { get; set; }

            public DateTime UpdateTime { get; set; }

            /// <summary>
            /// Homing, or a home command still under way: HomeCommand stays set until the status
            /// poll sees homing end.
            /// </summary>
            public bool IsHomeRunning => IsHoming || HomeCommand;

            public int StatusCode { get => StatusValue; set => StatusValue = value; }

            public bool Moving { get => IsMoving; set => IsMoving = value; }

            public bool Homing { get => IsHoming; set => IsHoming = value; }

            public bool IsDriverHomed { get => HomeDone; set => HomeDone = value; }

            public bool HomeFailed { get => IsHomeFailed; set => IsHomeFailed = value; }

            public bool FollowErrorWarn { get => FollowErrorWarning; set => FollowErrorWarning = value; }

            public bool LimitP { get => PositiveLimit; set => PositiveLimit = value; }

            public bool LimitN { get => NegativeLimit; set => NegativeLimit = value; }

            public bool FollowErrorOver { get => FollowError; set => FollowError = value; }

            public bool SoftLimitP { get => PositiveSoftLimit; set => PositiveSoftLimit = value; }

            public bool SoftLimitN { get => NegativeSoftLimit; set => NegativeSoftLimit = value; }

            public bool Cancelling { get => Canceling; set => Canceling = value; }

            public bool SpeedOver { get => OverSpeed; set => OverSpeed = value; }

            public bool Alarm { get => AlarmInput; set => AlarmInput = value; }

            public bool Updated { get => IsUpdated; set => IsUpdated = value; }

            public bool IsMove { get => IsMoving; set => IsMoving = value; }

            public bool IsHome => IsHomed;

            public int State { get => StatusValue; set => StatusValue = value; }

            public DateTime UpdatedTime { get => UpdateTime; set => UpdateTime = value; }

            /// <summary>An alarm that ends the waits on this axis: the error the last poll saw.</summary>
            public bool IsAlarm { get => HasError; set => HasError = value; }

            /// <summary>A servo drive alarm seen on two polls in a row.</summary>
            public bool IsServoAlarm { get; set; }

            /// <summary>A servo drive alarm seen on the last poll only.</summary>
            public bool IsServoSuspectedAlarm { get; set; }

            /// <summary>
            /// Whether the axis stands still, as the bus card's status poll reads it on every poll;
            /// the bus card's chained moves clear it and wait for it to be set again.
            /// </summary>
            public bool axisIsOnTrigger { get; set; }

            public bool axisInMotion => IsMoving;
        }

        public int CardId { get; set; }

        /// <summary>The axis number on the controller.</summary>
        public int AxisId { get; set; }

        public string Name { get; set; }

        public string AxisName => Name;

        public int AxisNo { get; set; }

        public int AxisType { get; set; }

        public string Unit { get; set; }

        public float Position { get; set; }

        public float CommandPosition { get; set; }

        public bool IsPositionUpdated { get; set; }

        public DateTime PositionUpdateTime { get; set; }

        public float PulseEquivalent { get; set; }

        /// <summary>Pulses per unit.</summary>
        public float DaLiang { get => PulseEquivalent; set => PulseEquivalent = value; }

        public float FsLimit { get => PositiveSoftLimit; set => PositiveSoftLimit = value; }

        public float RsLimit { get => NegativeSoftLimit; set => NegativeSoftLimit = value; }

        public float CurPos { get => Position; set => Position = value; }

        public bool IsCurPosUpdated { get => IsPositionUpdated; set => IsPositionUpdated = value; }

        public DateTime CurPosUpdatedTime { get => PositionUpdateTime; set => PositionUpdateTime = value; }

        public int Type { get => AxisType; set => AxisType = value; }

        public int InvertStep { get; set; }

        public string Description { get; set; }

        public bool IsRotateAxis { get; set; }

        /// <summary>Safe positions the axis goes to before other moves.</summary>
        public float SafePos { get; set; }

        public float SafePos2 { get; set; }

        /// <summary>Grip force setting, and the force last read.</summary>
        public float Force { get; set; }

        public float CurForce { get; set; }

        public float PositiveSoftLimit { get; set; }

        public float NegativeSoftLimit { get; set; }

        public float InPositionRange { get; set; }

        public float MoveTimeout { get; set; }

        public bool UseBrake { get; set; }

        public bool UseServoOn { get; set; }

        public bool ReverseDirection { get; set; }

        public bool Enabled { get; set; }

        public short? HomeDecSRDISlot { get; set; }

        public short? HomeDecSRDIChannel { get; set; }

        /// <summary>The pin a home output (CardDOBase.Source) drives for this axis.</summary>
        public string PositiveHomePin { get; set; }

        public MotionParams MotionParam { get; } = new MotionParams();

        public HomeParams HomeParam { get; } = new HomeParams();

        public StatusInfo Status { get; } = new StatusInfo();

        public MotionParams MoveParam => MotionParam;

        public MotionParams AxisCfg => MotionParam;

        public MotionParams TAxisParm => MotionParam;

        public MotionParams axisParam => MotionParam;

        public StatusInfo axisStatus => Status;

        public StatusInfo AxisStatus => Status;

        /// <summary>Positions, limits and settings under the names the axes component uses.</summary>
        public float AbsPosition => Position;

        public float APOS => Position;

        public float EncoderPosition => Position;

        public float Target => CommandPosition;

        public float CmdPosition => CommandPosition;

        public float MaxPos => PositiveSoftLimit;

        public float MinPos => NegativeSoftLimit;

        public float PosDeviationThreshold => InPositionRange;

        public float _homeOffset => HomeParam.HomeOffset;

        public string Remark => Description;

        public bool IsServOn => Status.Enabled;

        public bool IsServoOn() => IsServOn;

        public StatusInfo AxisState => Status;

        public int AxisID => AxisId;

        public int AxisIdx => AxisId;

        public int MotionNum => AxisId;

        public int ASI_MOTION_MPITCH => AxisId;

        public int nodeId => AxisId;

        public int CardNo => CardId;

        public int CardIdx => CardId;

        public float axisPosCurrentCommandValue => CommandPosition;

        /// <summary>Tip-axis settings of the tips drivers' configurations.</summary>
        public int Id { get; set; }

        public int State { get; set; }

        public int RoleCode { get; set; }

        public int RuleId { get; set; }

        public string Caption { get; set; }

        public MotionParams Motion => MotionParam;

        public ExtruParams Extru { get; } = new ExtruParams();

        public float ExtruBaseSpeed { get; set; }

        public float MotorCurrentLimit { get; set; }

        public float MotorSpeedLimit { get; set; }

        public float UserDefinedValue { get; set; }

        public float UserDefinedTime { get; set; }

        public bool Reverse { get; set; }

        /// <summary>Axis settings of the SOCON SCM4 and XYZ drivers' tip files.</summary>
        public int ExternControlEnable { get; set; }

        public int TipID { get; set; }

        public int Direction { get; set; }

        public int InvertIDT { get; set; }

        public int AxisIndex { get; set; }

        public EnumAxis Axis { get; set; }

        public bool Enable { get => Enabled; set => Enabled = value; }

        public bool ApproachLimitSensor { get; set; }

        public float TravelLength { get; set; }

        public float SoftLimitMin { get => NegativeSoftLimit; set => NegativeSoftLimit = value; }

        public float SoftLimitMax { get => PositiveSoftLimit; set => PositiveSoftLimit = value; }

        public float HomeVelocity { get => HomeParam.HomeSpeed; set => HomeParam.HomeSpeed = value; }

        public float HomeOffset { get => HomeParam.HomeOffset; set => HomeParam.HomeOffset = value; }

        public float PulsePerMm { get; set; }

        public MotionParams MotionPara => MotionParam;

        public ScrewParams ScrewPara { get; } = new ScrewParams();

        public System.Collections.Generic.List<HXTip> TipsList { get; set; } = new System.Collections.Generic.List<HXTip>();

        public int PassageIndex { get; set; }

        public int PerNum { get; set; }

        public int InOut { get; set; }

        public string TrayNo { get; set; }

        public string StationCode { get; set; }

        public string SingleDropTip { get; set; }

        public Point3D Coordinate { get; } = new Point3D();

        public PushParams Push { get; } = new PushParams();

        public float XStep { get; set; }

        public float YStep { get; set; }

        public float ZStep { get; set; }

        public float TipToGo { get; set; }

        public float Speed { get; set; }

        public HomeParams GetHomeParams(string name)
        {
            return HomeParam;
        }

        public MotionParams GetMoveParams(string name)
        {
            return MotionParam;
        }

        /// <summary>
        /// Lead screw of an axis.
        /// </summary>
        public class ScrewParams
        {
            public int PulsePerRound { get; set; }

            public float TravelResolution { get; set; }
        }

        /// <summary>
        /// Push count and height of a tip rack axis.
        /// </summary>
        public class PushParams
        {
            public int Count { get; set; }

            public float Height { get; set; }
        }

        /// <summary>Tip-axis settings read by BelbetorTips and CALLAVIOTips.</summary>
        public float HmRuleQuickStep { get; set; }

        public float HmRuleReverseStep { get; set; }

        public bool IsReCoor { get; set; }

        public int PowerDirection { get; set; }

        public string Address { get; set; }

        public float MaxZ { get; set; }

        public float MaxZZ { get; set; }

        public float ZkWarning { get; set; }

        public float K035 { get; set; }

        public float Zd { get; set; }

        public LimitParams Limit { get; } = new LimitParams();

        public DownParams Down { get; } = new DownParams();

        /// <summary>The mixing and the aspirating tip axes, chosen by CALLAVIOTips.</summary>
        public static HXAxis MIX_TIP { get; set; }

        public static HXAxis ASP_TIP { get; set; }

        /// <summary>
        /// Travel limits of a tip axis.
        /// </summary>
        public class LimitParams
        {
            public float R { get; set; }

            public float U { get; set; }

            public float L { get; set; }

            public float Symbol { get; set; }
        }

        /// <summary>
        /// Down move of a tip axis.
        /// </summary>
        public class DownParams
        {
            public int Mode { get; set; }

            public float Value { get; set; }
        }

        /// <summary>
        /// Extrusion reference and value of a tip axis.
        /// </summary>
        public class ExtruParams
        {
            public int Ref { get; set; }

            public float PTMVal { get; set; }
        }
    }
}
