namespace WelbezoLogger
{
    /// <summary>
    /// Information log of the drivers, written to the .NET trace listeners.
    /// </summary>
    public static class WelbezoLog
    {
        public static void WriteInfo(string text)
        {
            System.Diagnostics.Trace.TraceInformation(text);
        }
    }
}
