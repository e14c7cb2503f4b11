using System.Collections.Generic;

namespace DriverLibrary
{
    /// <summary>
    /// An area that XY moves go around: its outline points and the safe via-points of the detour.
    /// </summary>
    public class HXNoFlyZone
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public List<int> ActionTypes { get; set; } = new List<int>();

        /// <summary>The X and Y axis names the zone is drawn in.</summary>
        public string[] AxisNames { get; set; }

        /// <summary>The outline of the zone (at least two points).</summary>
        public Point3D[] Points { get; set; }

        /// <summary>The via-points of a detour around the zone.</summary>
        public Point3D[] SafePoints { get; set; }

        public bool IsEnabled { get; set; }

        public bool StopOnEnter { get; set; }

        /// <summary>Names, outline and entry rule as the axes component reads them.</summary>
        public string[] AxisName => AxisNames;

        public Point3D[] Area => Points;

        public bool AllowEnter => !StopOnEnter;
    }
}
