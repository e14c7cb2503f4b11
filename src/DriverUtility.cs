using DataRWDalDrive.Model;

namespace DriverManager
{
    /// <summary>
    /// Unit record and version of the drivers.
    /// </summary>
    public static class DriverUtility
    {
        /// <summary>
        /// The unit record.
        /// </summary>
        public static SoftwareInformation GetSoftwareInformation()
        {
            return DBAccessor.GetAvailableSoftwareInformation();
        }

        /// <summary>
        /// The unit's software version.
        /// </summary>
        public static string GetVersion()
        {
            return GetSoftwareInformation()?.SoftwareVersion;
        }
    }
}
