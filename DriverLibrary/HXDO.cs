namespace DriverLibrary
{
    /// <summary>
    /// A digital output and its last written value.
    /// </summary>
    public class HXDO
    {
        public int CardId { get; set; }

        public float SignalIndex { get; set; }

        public string Name { get; set; }

        public bool IsInvertSign { get; set; }

        public bool Value { get; set; }

        /// <summary>
        /// How the output is driven.
        /// </summary>
        public int OutputMode { get; set; }

        /// <summary>
        /// State the output is set to at start, and how long (ms) a pulse holds it.
        /// </summary>
        public int DefaultState { get; set; }

        public int HoldTime { get; set; }

        /// <summary>
        /// Delays (ms) before and after a write of the output; the one after is the hold time.
        /// </summary>
        public int DelayTime { get; set; }

        public int DelayTimeAfter { get => HoldTime; set => HoldTime = value; }

        /// <summary>
        /// Name, card, index, inversion and value under the names the components use.
        /// </summary>
        public string DOName => Name;

        public int CardNo => CardId;

        public float DONo => SignalIndex;

        public bool Reverse => IsInvertSign;

        public bool DOValue { get => Value; set => Value = value; }
    }
}
