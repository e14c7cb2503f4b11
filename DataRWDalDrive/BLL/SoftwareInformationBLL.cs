using DataRWDalDrive.DB;
using DataRWDalDrive.Model;

namespace DataRWDalDrive.BLL
{
    /// <summary>
    /// The unit record for the drivers.
    /// </summary>
    public class SoftwareInformationBLL
    {
        /// <summary>
        /// The unit record (row 1), or null.
        /// </summary>
        public SoftwareInformation GetSoftwareInfo()
        {
            return SoftwareInformationDB.Get(1);
        }
    }
}
