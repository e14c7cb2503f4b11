using System.Collections.ObjectModel;

namespace DriverLibrary
{
    /// <summary>
    /// Base of the distance measurers. Without hardware a measure succeeds and gives 0.
    /// </summary>
    public class DistaneMeasureBase : DeviceBase
    {
        /// <summary>
        /// The measuring channels.
        /// </summary>
        public ObservableCollection<HXDistaneMeasure> DistaneMeasureCollect { get; } = new ObservableCollection<HXDistaneMeasure>();

        /// <summary>
        /// Measures the distance of one channel, averaged over samplingCount samples.
        /// </summary>
        public virtual int GetDistance(HXDistaneMeasure hxDistaneMeasure, out float value, int samplingCount = 5)
        {
            value = 0f;
            return 0;
        }
    }
}
