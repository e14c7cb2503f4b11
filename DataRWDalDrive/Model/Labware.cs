/*
 * Holds one labware kind's id, type and default flag; the property names stand as column names.
 */
namespace DataRWDalDrive.Model
{
    /// <summary>
    /// A labware kind.
    /// </summary>
    public class Labware
    {
        public int is_default_type { get; set; }

        public string labware_id { get; set; }

        public string labware_type { get; set; }
    }
}
