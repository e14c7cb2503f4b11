/*
 * Row shape of the Lattice table: its property names are the columns LatticeDB filters, sorts and
 * keys on, with double-precision coordinates and sizes, unlike GripperCoordinate's floats.
 */
namespace DataRWDalDrive.Model
{
    /// <summary>
    /// A plate region (lattice) of one arm, with its origin and plate size.
    /// </summary>
    public class Lattice
    {
        /// <summary>
        /// The key column LatticeDB.Update names and the order LatticeDB.Get sorts rows by.
        /// </summary>
        public int lattice_id { get; set; }

        /// <summary>
        /// LatticeDB.Get returns only rows whose value here equals its argument.
        /// </summary>
        public string software_information_id { get; set; }

        public int device_arm_id { get; set; }

        public string lattice_num { get; set; }

        public double lattice_X { get; set; }

        public double lattice_Y { get; set; }

        public double lattice_Z { get; set; }

        public double lattice_length { get; set; }

        public double lattice_width { get; set; }

        public double lattice_height { get; set; }

        public double lattice_lp_X { get; set; }

        public double lattice_lp_Y { get; set; }

        public double lattice_lp_Z { get; set; }

        public int lattice_ch { get; set; }

        public int is_trash { get; set; }

        public double gripper_over_rotational { get; set; }

        public double gripper_rotational { get; set; }
    }
}
