/*
 * Row shape of the GripperCoordinate table: property names are the column names
 * GripperCoordinateDB's SQL uses, holding a single-precision XYZ point with rotation and a second
 * set of offsets.
 */
namespace DataRWDalDrive.Model
{
    /// <summary>
    /// A taught gripper point of one arm, region, direction and area.
    /// </summary>
    public class GripperCoordinate
    {
        public int gripper_lattice_id { get; set; }

        public string software_information_id { get; set; }

        public int device_arm_id { get; set; }

        public string lattice_num { get; set; }

        /// <summary>
        /// GripperCoordinateDB.Get matches its direction argument against this column.
        /// </summary>
        public int gripper_model { get; set; }

        public int area_id { get; set; }

        public string area_name { get; set; }

        public float lattice_X { get; set; }

        public float lattice_Y { get; set; }

        public float lattice_Z { get; set; }

        public float gripper_rotational { get; set; }

        public float aviod_offset_X { get; set; }

        public float aviod_offset_Y { get; set; }

        public float aviod_offset_Z { get; set; }

        public float aviod_offset_rotational { get; set; }
    }
}
