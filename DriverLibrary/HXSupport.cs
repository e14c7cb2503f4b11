namespace DriverLibrary
{
    /// <summary>
    /// A support unit's connection settings: its id, name and the FFU device it drives.
    /// </summary>
    public class HXSupport
    {
        public int SupportId { get; set; }

        public string Name { get; set; }

        public string FFUName { get; set; }
    }
}
