namespace DriverLogRecorder
{
    /// <summary>
    /// Names the driver logs are recorded under.
    /// </summary>
    public static class LoggerNameController
    {
        public static string HXTipName = "HXTip";
    }
}
