// Stands in for the SOCON pipette SDK (SOCON.API): the enums of the multi-axis head object.
namespace SOCON.API
{
    /// <summary>
    /// Kind of hardware registered in a device slot.
    /// </summary>
    public enum DeviceTypeEnum
    {
        HW_None_Name,
        HW_Tips_Name
    }

    /// <summary>
    /// Result of a head command.
    /// </summary>
    public enum DriverRet
    {
        DR_OK,
        DR_FAIL
    }

    /// <summary>
    /// Tip detection state of a channel.
    /// </summary>
    public enum TipDetectionState
    {
        InitAxis
    }
}
