/*
 * Alarm values shared by the tip drivers: every success name is an alias of 0, so a zero-filled
 * AlarmCodeType array already reads as no alarm, and failure codes count up from 1 in declaration
 * order.
 */
namespace DriverLibrary
{
    /// <summary>
    /// Alarm codes the tip drivers report. Every driver's "no alarm" name is 0, the default.
    /// </summary>
    public enum AlarmCodeType
    {
        NOALARM = 0,
        NONE = NOALARM,
        None = NOALARM,
        Normal = NOALARM,
        SUCCESS = NOALARM,
        AlarmCode_NoErr = NOALARM,
        正常 = NOALARM,
        正常返回 = NOALARM,
        /// <summary>
        /// Later members take the next value: AlarmCode_TimeOut is 2, AlarmCode_XPoto 3, and so on
        /// to AlmLmtPosZ at 31, so inserting a member shifts every value after it.
        /// </summary>
        NOTIPISMOUNT = 1,
        AlarmCode_TimeOut,
        AlarmCode_XPoto,
        AlarmCode_YTerminal,
        AlarmCode_NoLiquid,
        AlarmCode_SampleOut,
        AlarmCode_NotHome,
        YCloseOriginErr,
        YOpenOriginErr,
        ZOpenOriginErr,
        ZFrontendingOriginErr,
        AliCuvettePositionAFailed,
        SendCmdFail,
        UP_WRONG,
        DO_WRONG,
        HOMEING,
        OUT_LIMIT,
        LiqDet,
        ExternalError,
        AlmLmtPosX,
        AlmLmtPosY,
        AlmLmtPosJ1,
        AlmLmtPosJ2,
        AlmLmtPosJ3,
        AxisStatusInvalid,
        警告,
        湿度异常,
        报警,
        紧急停机,
        未知,
        AlmLmtPosZ
    }
}
