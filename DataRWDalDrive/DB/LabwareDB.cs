/*
 * Reads every row of the Labware table, unfiltered and in no stated order, as a list.
 */
using System.Collections.Generic;
using DataRWDalDrive.Model;

namespace DataRWDalDrive.DB
{
    /// <summary>
    /// The labware table.
    /// </summary>
    public static class LabwareDB
    {
        public static List<Labware> Get()
        {
            return SqliteHelper.Query<Labware>("SELECT * FROM Labware");
        }
    }
}
