// Stands in for the SOCON pipette hardware behind the SDK (SOCON.API): one simulated pipette head
// per connection key (network address or "COMn"), shared by every SDK object that opens it.
using System.Collections.Generic;

namespace SOCON.API
{
    /// <summary>
    /// A simulated pipette head: its channels by id.
    /// </summary>
    public class SimHead
    {
        private static readonly Dictionary<string, SimHead> heads = new Dictionary<string, SimHead>();

        public string Version { get; set; } = "SIM 1.0";

        /// <summary>
        /// Channels by id; a new head has channels 1 to 8.
        /// </summary>
        public Dictionary<int, SimChannel> Channels { get; } = new Dictionary<int, SimChannel>();

        /// <summary>
        /// Positions of the gantry axes by id (1 X, 2 Y, 3 Z).
        /// </summary>
        public Dictionary<int, float> Axes { get; } = new Dictionary<int, float>();

        public SimHead()
        {
            for (int i = 1; i <= 8; i++)
                Channels[i] = new SimChannel();
        }

        /// <summary>
        /// The head at a connection key, made on first use.
        /// </summary>
        public static SimHead Get(string key)
        {
            lock (heads)
            {
                if (!heads.TryGetValue(key, out SimHead head))
                    heads[key] = head = new SimHead();
                return head;
            }
        }
    }

    /// <summary>
    /// One channel of a simulated head: plunger, tip, Y/Z position and the liquid below it.
    /// </summary>
    public class SimChannel
    {
        /// <summary>Volume of one plunger step.</summary>
        public const float VolumePerStep = 0.0049087466f;

        /// <summary>Lowest reachable Z (Z grows downward).</summary>
        public const float ZMax = 200f;

        /// <summary>Volume held by the plunger.</summary>
        public float Volume { get; set; }

        /// <summary>Most the channel can hold.</summary>
        public float Capacity { get; set; } = 1000f;

        public bool TipMounted { get; set; }

        public float Y { get; set; }

        public float Z { get; set; }

        /// <summary>Z of the liquid surface below the channel.</summary>
        public float LiquidSurface { get; set; } = 100f;

        /// <summary>Parameters written to the channel, by name.</summary>
        public Dictionary<string, string> Params { get; } = new Dictionary<string, string>();
    }
}
