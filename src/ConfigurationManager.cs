using System;
using System.IO;
using DataRWDalDrive.Model;

namespace DriverManager
{
    /// <summary>
    /// The unit record and the path of the unit's configuration file.
    /// </summary>
    public static class ConfigurationManager
    {
        public static SoftwareInformation GetSoftwareInformation()
        {
            return DBAccessor.GetAvailableSoftwareInformation();
        }

        /// <summary>
        /// Resources/&lt;device number&gt;[_&lt;serial&gt;]_Config.xml under the program folder.
        /// </summary>
        public static string GetConfigurationPath()
        {
            SoftwareInformation info = GetSoftwareInformation();
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", info.software_device_number
                + (string.IsNullOrEmpty(info.serial_number) ? string.Empty : "_" + info.serial_number) + "_Config.xml");
        }
    }
}
