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
    }
}
