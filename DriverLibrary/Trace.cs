using System;

namespace DriverLibrary
{
    /// <summary>
    /// Error trace of the drivers, written to the .NET trace listeners.
    /// </summary>
    public static class Trace
    {
        public static void LogError(string category, Exception e)
        {
            System.Diagnostics.Trace.TraceError(category + ": " + e);
        }
    }
}
