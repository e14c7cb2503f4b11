using DataRWDalDrive.DB;
using DataRWDalDrive.Model;

namespace DataRWDalDrive.Access
{
    /// <summary>
    /// Reads the unit record.
    /// </summary>
    public class SoftwareInformationAccess
    {
        /// <summary>
        /// The unit record (row 1), or null.
        /// </summary>
        public SoftwareInformation QueryBy()
        {
            return SoftwareInformationDB.Get(1);
        }
    }
}
