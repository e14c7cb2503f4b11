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

        /// <summary>
        /// Platform, project, product namespace and year: folders of the motion cards' settings.
        /// </summary>
        public string PlatformsUsed { get; set; }

        public string ProjectName { get; set; }

        public string NameSpace { get; set; }

        public string ParticularYear { get; set; }

        /// <summary>
        /// Workshop and plant name the tips' settings file: the unit's device and serial numbers.
        /// </summary>
        public string Workshop => software_device_number;

        public string Plant => serial_number;

        /// <summary>
        /// Software type (the unit's device number) and product of the SOCON tips' settings files.
        /// </summary>
        public string SoftwareType => software_device_number;

        public string ProductName { get; set; }

        public string ProductType { get; set; }

        /// <summary>
        /// The unit this machine runs (row 1).
        /// </summary>
        public static SoftwareInformation LoginInformation => DB.SoftwareInformationDB.Get(1);
    }
}
