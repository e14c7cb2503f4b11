/*
 * Reads and writes the Lattice table through SqliteHelper, with lattice_id as the key column.
 */
using System.Collections.Generic;
using DataRWDalDrive.Model;

namespace DataRWDalDrive.DB
{
    /// <summary>
    /// The lattice (plate region) table.
    /// </summary>
    public static class LatticeDB
    {
        /// <summary>
        /// The lattices of one unit record.
        /// </summary>
        public static List<Lattice> Get(string softwareInformationId)
        {
            // Only rows of the given unit record, sorted by lattice_id so callers always get them
            // in id order.
            return SqliteHelper.Query<Lattice>("SELECT * FROM Lattice WHERE software_information_id=@p0 ORDER BY lattice_id", softwareInformationId);
        }

        public static int GetMaxID()
        {
            // MAX runs over the whole table, not one unit record, so this is the largest
            // lattice_id across all records.
            return SqliteHelper.Scalar("SELECT MAX(lattice_id) FROM Lattice");
        }

        public static int Add(Lattice lattice)
        {
            return SqliteHelper.Insert("Lattice", lattice);
        }

        public static int Update(Lattice lattice)
        {
            return SqliteHelper.Update("Lattice", nameof(Lattice.lattice_id), lattice);
        }
    }
}
