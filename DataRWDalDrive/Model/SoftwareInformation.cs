namespace DataRWDalDrive.Model
{
    /// <summary>
    /// One unit record: its id, device number and serial number name the unit's settings files.
    /// </summary>
    public class SoftwareInformation
    {
        public string software_information_id { get; set; }

        public string software_device_number { get; set; }

        public string serial_number { get; set; }

        public string SoftwareName { get; set; }

        public string SoftwareVersion { get; set; }
    }
}
