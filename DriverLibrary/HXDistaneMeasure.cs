/*
 * Settings record for one channel of a distance measurer: a reading range from MinValue to
 * MaxValue, distance limits and a height tolerance, the channel's XYZ offset, a rows-by-columns
 * grid of measure points with left-right and top-bottom margins, and a delay after a move.
 */
namespace DriverLibrary
{
    /// <summary>
    /// One channel of a distance measurer: its range and the measuring settings.
    /// </summary>
    public class HXDistaneMeasure
    {
        public int MeasureId { get; set; }

        public string Name { get; set; }

        public float MinValue { get; set; }

        public float MaxValue { get; set; }

        public float MaxDistanceInPlate { get; set; }

        public float MaxDistanceInVision { get; set; }

        public float HeightTolerance { get; set; }

        public float ChannelPosOffsetX { get; set; }

        public float ChannelPosOffsetY { get; set; }

        public float ChannelPosOffsetZ { get; set; }

        public int RowsOfMeasurePoint { get; set; }

        public int ColumnsOfMeasurePoint { get; set; }

        public float MarginLROfMeasureRegion { get; set; }

        public float MarginTBOfMeasureRegion { get; set; }

        public int DelayTimeToMeasureAfterMove { get; set; }
    }
}
