/*
 * Fixed English failure texts for the data-access calls, one per operation; each property is
 * expression-bodied, so every read returns the same literal and none can be set.
 */
namespace DataRWDalDrive.DB
{
    /// <summary>
    /// Messages logged when a data access fails.
    /// </summary>
    public static class LogLibResource
    {
        public static string ObtainingverionNumber => "Failed to read the unit record.";

        public static string AddOrUpdateLatticeInfo => "Failed to add or update the lattice.";

        public static string UpdateLocationCoordinator => "Failed to update the gripper point.";

        public static string QueryLatticeTable => "Failed to query the lattice table.";

        public static string SelectBoardTable => "Failed to query the labware table.";
    }
}
