namespace DriverManager.HXTip_SOCON_ST1000.Model
{
    /// <summary>
    /// Run state of a channel.
    /// </summary>
    public enum StateEnum
    {
        Idle,
        Busy,
        Alarm,
    }

    /// <summary>
    /// A channel's state as read from the device.
    /// </summary>
    public class TipRunState
    {
        public StateEnum Code { get; set; }
    }

    /// <summary>
    /// Tip models of the channels.
    /// </summary>
    public static class DeviceModel
    {
        /// <summary>
        /// The tip model name of a channel: its id.
        /// </summary>
        public static string GetNameByID(int tipId)
        {
            return tipId.ToString();
        }
    }
}
