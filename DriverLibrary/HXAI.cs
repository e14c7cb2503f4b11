namespace DriverLibrary
{
    /// <summary>
    /// An analog input with its range and last read value.
    /// </summary>
    public class HXAI
    {
        public int CardId { get; set; }

        public float SignalIndex { get; set; }

        public string Name { get; set; }

        public float MinValue { get; set; }

        public float MaxValue { get; set; }

        public float Value { get; set; }
    }
}
