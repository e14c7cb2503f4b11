using System.Collections.Generic;

namespace DriverLibrary
{
    /// <summary>
    /// Base of the support units: lamps, FFU, anemograph and alarm inputs. The virtuals keep the
    /// switched states and the FFU speed in memory, so what is set reads back.
    /// </summary>
    public class SupportBase : DeviceBase
    {
        private readonly Dictionary<string, int> _states = new Dictionary<string, int>();

        private int SetState(string name, int id, int value)
        {
            _states[name + id] = value;
            return 0;
        }

        private int GetState(string name, int id)
        {
            _states.TryGetValue(name + id, out int value);
            return value;
        }

        /// <summary>
        /// The alarm inputs whose changes the component forwards.
        /// </summary>
        public virtual List<HXDI> GetAlarmSign() => new List<HXDI>();

        public virtual int OpenFloodlight(int id) => SetState("FloodLight", id, 1);

        public virtual int CloseFloodlight(int id) => SetState("FloodLight", id, 0);

        public virtual int OpenSterilizingLamp(int id) => SetState("SterilizingLamp", id, 1);

        public virtual int CloseSterilizingLamp(int id) => SetState("SterilizingLamp", id, 0);

        public virtual int OpenFFU(int id) => SetState("FFU", id, 1);

        public virtual int CloseFFU(int id) => SetState("FFU", id, 0);

        /// <summary>
        /// Sets the FFU speed in percent.
        /// </summary>
        public virtual int SetFFUSpeed(int id, int speedRate) => SetState("FFUSpeed", id, speedRate);

        public virtual int GetFFUSpeed(int id, out int speedRate)
        {
            speedRate = GetState("FFUSpeed", id);
            return 0;
        }

        public virtual int GetAnemograph(int id, out float value)
        {
            value = 0f;
            return 0;
        }

        public virtual int GetFloodlightStatus(int id, out bool value)
        {
            value = GetState("FloodLight", id) == 1;
            return 0;
        }

        public virtual int GetSterilizingLampStatus(int id, out bool value)
        {
            value = GetState("SterilizingLamp", id) == 1;
            return 0;
        }

        public virtual int GetFFUStatus(int id, out bool value)
        {
            value = GetState("FFU", id) == 1;
            return 0;
        }

        public virtual int GetFFUAlarmStatus(int id, out bool value)
        {
            value = false;
            return 0;
        }
    }
}
