namespace DriverLibrary
{
    /// <summary>
    /// Command names the tips drivers log their replies under.
    /// </summary>
    public static class HXTipParam
    {
        public const string CMD_MOVE_Y = "MoveY";

        public const string CMD_HOME_Z = "HomeZ";

        public const string CMD_MOVE_Z = "MoveZ";

        public const string CMD_STOP_Y = "StopY";

        public const string CMD_STOP_Z = "StopZ";
    }
}
