namespace DriverManager
{
    /// <summary>
    /// Fixed texts of the settings paths.
    /// </summary>
    public static class BasicDtata
    {
        /// <summary>Between the platform and the project in a folder name.</summary>
        public static string PaNameSplit = "_";
    }
}
