using System.IO;
using System.Linq;

namespace DriverLibrary
{
    /// <summary>
    /// Builds file paths from folder parts.
    /// </summary>
    public static class DirectoryFileHelper
    {
        /// <summary>
        /// The full path of the parts joined in order; empty parts are skipped.
        /// </summary>
        public static string SearchFile(string[] parts)
        {
            return Path.GetFullPath(Path.Combine(parts.Where(p => !string.IsNullOrEmpty(p)).Select(p => p.Replace('\\', Path.DirectorySeparatorChar)).ToArray()));
        }
    }
}
