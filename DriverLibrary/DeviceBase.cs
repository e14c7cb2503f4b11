using System;

namespace DriverLibrary
{
    /// <summary>
    /// Base of every driver. The virtuals succeed without hardware: they are what a component runs
    /// in simulator mode.
    /// </summary>
    public class DeviceBase : IDisposable
    {
        /// <summary>
        /// Speed percentage applied to every move.
        /// </summary>
        public static float GlobalSpeed { get; set; } = 100;

        /// <summary>
        /// Set while the machine is in emergency stop.
        /// </summary>
        public static bool IsEMGStop { get; set; }

        /// <summary>
        /// Kind of the emergency stop; 1 makes the drivers drop their links.
        /// </summary>
        public static int EMGStopType { get; set; }

        protected bool _connected;

        /// <summary>
        /// Raised when the device reports an alarm.
        /// </summary>
        public event EventHandler<AlarmEventArgs> AlarmRaised;

        public string DeviceName { get; set; }

        public int DeviceId { get; set; }

        public virtual bool Connected
        {
            get { return _connected; }
            set { _connected = value; }
        }

        public bool IsRunning { get; set; }

        public bool IsStop { get; set; }

        public virtual int Initial()
        {
            return 0;
        }

        public virtual int Open()
        {
            _connected = true;
            return 0;
        }

        public virtual int Close()
        {
            _connected = false;
            return 0;
        }

        public virtual void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            Close();
        }

        /// <summary>
        /// Raises AlarmRaised.
        /// </summary>
        public void RaiseAlarmEvent(AlarmEventArgs e)
        {
            AlarmRaised?.Invoke(this, e);
        }
    }
}
