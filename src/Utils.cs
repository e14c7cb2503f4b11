using System.Threading;

namespace DriverManager
{
    /// <summary>
    /// Small helpers.
    /// </summary>
    public static class Utils
    {
        private static int lastId;

        /// <summary>A new id, unique in the process.</summary>
        public static int GetId()
        {
            return Interlocked.Increment(ref lastId);
        }
    }
}
