/*
 * Expression-bodied static properties that return fixed literals, so each read gives the same
 * string no matter the culture or state, and the command log texts are kept in one place.
 */
namespace DriverManager
{
    /// <summary>
    /// Texts of the drivers' command logs.
    /// </summary>
    public static class Locale
    {
        public static string SOCONXYZTips_Dispatch => "SOCON_XYZ喷液命令";

        public static string SOCONXYZTips_Drop => "SOCON_XYZ悬垂命令";

        public static string SOCONXYZTips_LiquidLevelDetect => "SOCON_XYZ液面探测";

        public static string SOCONXYZTips_StopAction => "SOCON_XYZ停止动作";

        public static string SOCONXYZTips_Exexuted => "执行";

        public static string SOCONXYZTips_Receive => "接收";
    }
}
