namespace DriverManager
{
    /// <summary>
    /// Names shared by the drivers.
    /// </summary>
    public static class ComMat
    {
        /// <summary>The unit's device number.</summary>
        public static string ComDeivice => DBAccessor.GetAvailableSoftwareInformation().software_device_number;
    }
}
