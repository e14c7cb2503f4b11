/*
 * Wraps a SupportBase device behind a boolean API; the device is either the one registered under a
 * name in DeviceManager's DeviceDic or a new simulator instance. Initialize brings the device up
 * and subscribes to its alarm inputs, and their changes are re-raised through SignalChanged. The
 * lamp, FFU and anemograph calls forward to the device and return true when its integer status
 * code is 0. Close and Dispose dispose the held device.
 */
using System.Threading;
using System;
using System.Collections.Generic;
using DriverManager.DriverLibrary;
using DriverLibrary;

namespace DriverManager
{
    public class SupportsComp : ComponentBase, IDisposable
    {
        /// <summary>
        /// SetSimulator replaces this, and every call below dereferences it, so it has to be
        /// non-null before use.
        /// </summary>
        public SupportBase support;
        private string deviceName;
        private bool disposed;
        public bool IsSimulator { get; set; }

        public bool IsEMGStop { get; set; }

        public event SignalChangedEventHandler SignalChanged;

        private SupportsComp()
        {
            deviceName = string.Empty;
            IsSimulator = false;
            IsEMGStop = false;
            support = null;
            disposed = false;
        }

        public SupportsComp(string deviceName)
        {
            this.deviceName = deviceName;
            // IsSimulator has not been set yet at this point, so it is false and the device always
            // comes from DeviceDic. Simulator mode needs SetSimulator afterwards.
            bool isSimulator = IsSimulator;
            if (isSimulator)
            {
                support = new SupportBase();
            }
            else
            {
                // A registered device that is not a SupportBase yields null here, and the
                // Connected read below then throws.
                support = (Singleton<DeviceManager>.Instance.DeviceDic[deviceName] as SupportBase);
            }
            IsEMGStop = false;
            disposed = false;
            _connected = support.Connected;
        }

        public void SetSimulator(bool isSimulator)
        {
            // Swapping the device does not refresh the cached connection state or move the alarm
            // subscriptions, since Initialize sets those up for the new device.
            IsSimulator = isSimulator;
            if (IsSimulator)
            {
                support = new SupportBase();
            }
            else
            {
                support = (Singleton<DeviceManager>.Instance.DeviceDic[deviceName] as SupportBase);
            }
        }

        public override bool Connected
        {
            get
            {
                // Each read refreshes the cached _connected value from the device.
                _connected = support.Connected;
                return _connected;
            }
        }

        public bool Initialize()
        {
            bool result = false;
            // The two status codes are summed, so success means the sum is 0, as with 0 + 0. Open
            // runs even if Initial returned a non-zero code.
            int num = support.Initial();
            Thread.Sleep(100);
            num += support.Open();
            result = num == 0;
            _connected = support.Connected;
            List<HXDI> alarmSige = support.GetAlarmSign();
            // A null alarm list, or a null entry within it, is skipped, and Initialize still
            // returns the open result.
            if (alarmSige != null)
            {
                alarmSige.ForEach(delegate (HXDI b)
                {
                    if (b != null)
                    {
                        // Removing the handler before adding it keeps one handler per input when
                        // Initialize is called more than once.
                        b.SignalChanged -= this.OnSignalChanged;
                        b.SignalChanged += this.OnSignalChanged;
                    }
                });
            }
            return result;
        }

        /// <summary>
        /// Forwards an alarm input's change to SignalChanged.
        /// </summary>
        private void OnSignalChanged(object sender, EventArgs e)
        {
            SignalChanged?.Invoke(sender, e);
        }

        public void Close()
        {
            // This is not guarded by the disposed flag, so each direct call disposes the device
            // again.
            SupportBase supportBase = this.support;
            if (supportBase != null)
            {
                supportBase.Dispose();
            }
        }

        public void Dispose()
        {
            // Dispose(true) closes the device, and suppressing finalization skips the finalizer's
            // pass, which would only set the flag.
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs Close at most once, from Dispose; the finalizer leaves the support device to its
        /// other users.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            bool b = disposed;
            if (!b)
            {
                if (disposing)
                    this.Close();
                disposed = true;
            }
        }

        ~SupportsComp()
        {
            this.Dispose(false);
        }

        public bool OpenFloodlight(int id = 1)
        {
            // Each wrapper returns true only for status code 0, and the id defaults to 1 where a
            // default is given.
            return support.OpenFloodlight(id) == 0;
        }

        public bool CloseFloodlight(int id = 1)
        {
            return support.CloseFloodlight(id) == 0;
        }

        public bool OpenSterilizingLamp(int id = 1)
        {
            return support.OpenSterilizingLamp(id) == 0;
        }

        public bool CloseSterilizingLamp(int id = 1)
        {
            return support.CloseSterilizingLamp(id) == 0;
        }

        public bool OpenFFU(int id = 1)
        {
            return support.OpenFFU(id) == 0;
        }

        public bool CloseFFU(int id = 1)
        {
            return support.CloseFFU(id) == 0;
        }

        public bool SetFFUSpeed(int id, int speedRate)
        {
            return support.SetFFUSpeed(id, speedRate) == 0;
        }

        public bool GetFFUSpeed(int id, out int speedRate)
        {
            // The out value is whatever the device wrote, and it is returned even when the call
            // reports failure.
            return support.GetFFUSpeed(id, out speedRate) == 0;
        }

        public bool GetAnemograph(int id, out float value)
        {
            return support.GetAnemograph(id, out value) == 0;
        }

        public bool GetFloodlightStatus(int id, out bool value)
        {
            return support.GetFloodlightStatus(id, out value) == 0;
        }

        public bool GetSterilizingLampStatus(int id, out bool value)
        {
            return support.GetSterilizingLampStatus(id, out value) == 0;
        }

        public bool GetFFUStatus(int id, out bool value)
        {
            return support.GetFFUStatus(id, out value) == 0;
        }

        public bool GetFFUAlarmStatus(int id, out bool value)
        {
            return support.GetFFUAlarmStatus(id, out value) == 0;
        }
    }
}
