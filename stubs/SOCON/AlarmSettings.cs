// Stands in for the SOCON pipette SDK (SOCON.API.Utility): the alarm settings of an axis move.
namespace SOCON.API.Utility
{
    /// <summary>
    /// What a move raises an alarm on: a following deviation above the limit, when used.
    /// </summary>
    public class AlarmSettings
    {
        /// <summary>No alarm settings.</summary>
        public static readonly AlarmSettings None = new AlarmSettings();

        public bool UseDeviation { get; set; }

        public float DeviationLimit { get; set; }
    }
}
