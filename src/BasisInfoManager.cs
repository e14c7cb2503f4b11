using DataRWDalDrive.Model;
using DriverManager;

namespace utilitys
{
    /// <summary>
    /// Basic information of the unit.
    /// </summary>
    public static class BasisInfoManager
    {
        /// <summary>
        /// The unit record.
        /// </summary>
        public static SoftwareInformation getSoftwareInformation()
        {
            return DBAccessor.GetAvailableSoftwareInformation();
        }
    }
}
