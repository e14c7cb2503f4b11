/*
 * Reads and writes the GripperCoordinate table through SqliteHelper: Get picks one taught point by
 * five keys, GetMaxID reads the largest id, and Add and Update pass a whole record with the table
 * name.
 */
using System.Linq;
using DataRWDalDrive.Model;

namespace DataRWDalDrive.DB
{
    /// <summary>
    /// The taught gripper points.
    /// </summary>
    public static class GripperCoordinateDB
    {
        /// <summary>
        /// The point of one unit record, arm, region, direction and area, or null.
        /// </summary>
        public static GripperCoordinate Get(string softwareInformationId, int armId, string region, int direction, int areaId)
        {
            // Arguments go in the order of @p0 to @p4, so region is compared with lattice_num and
            // direction with gripper_model; FirstOrDefault keeps the first matching row and gives
            // null when none match.
            return SqliteHelper.Query<GripperCoordinate>("SELECT * FROM GripperCoordinate WHERE software_information_id=@p0 AND device_arm_id=@p1 AND lattice_num=@p2 AND gripper_model=@p3 AND area_id=@p4",
                softwareInformationId, armId, region, direction, areaId).FirstOrDefault();
        }

        public static int GetMaxID()
        {
            return SqliteHelper.Scalar("SELECT MAX(gripper_lattice_id) FROM GripperCoordinate");
        }

        public static int Add(GripperCoordinate coordinate)
        {
            return SqliteHelper.Insert("GripperCoordinate", coordinate);
        }

        public static int Update(GripperCoordinate coordinate)
        {
            return SqliteHelper.Update("GripperCoordinate", nameof(GripperCoordinate.gripper_lattice_id), coordinate);
        }
    }
}
