namespace DriverLibrary
{
    /// <summary>
    /// Base of the fan filter units. The virtuals keep the speed in memory, so a speed set is the
    /// speed got.
    /// </summary>
    public class FFUBase : DeviceBase
    {
        private int _speedRate;

        /// <summary>
        /// Highest speed the unit takes.
        /// </summary>
        public float SpeedMax { get; set; }

        /// <summary>
        /// Reads the speed in percent.
        /// </summary>
        public virtual int GetFFUSpeed(int id, out int speedRate)
        {
            speedRate = _speedRate;
            return 0;
        }

        /// <summary>
        /// Sets the speed in percent.
        /// </summary>
        public virtual int SetFFUSpeed(int id, int speedRate)
        {
            _speedRate = speedRate;
            return 0;
        }
    }
}
