using System.Linq;
using DataRWDalDrive.Model;

namespace DataRWDalDrive.DB
{
    /// <summary>
    /// The unit records.
    /// </summary>
    public static class SoftwareInformationDB
    {
        /// <summary>
        /// The record with the given row id, or null.
        /// </summary>
        public static SoftwareInformation Get(int id)
        {
            return SqliteHelper.Query<SoftwareInformation>("SELECT * FROM SoftwareInformation WHERE id=@p0", id).FirstOrDefault();
        }
    }
}
