using System;

namespace Utility
{
    /// <summary>
    /// File and folder helpers.
    /// </summary>
    public static class MyFile
    {
        /// <summary>
        /// The folder the program runs from.
        /// </summary>
        public static string GetProgramRunPath()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }
    }
}
