namespace DriverLibrary
{
    /// <summary>
    /// Text to value conversions of the settings readers.
    /// </summary>
    public static class Conversion
    {
        /// <summary>
        /// The number in the text, 0 when it holds none.
        /// </summary>
        public static int Int32(string text)
        {
            int.TryParse(text, out int value);
            return value;
        }

        /// <summary>
        /// The text, or the default when it is empty.
        /// </summary>
        public static string String(string text, string defaultValue)
        {
            return string.IsNullOrEmpty(text) ? defaultValue : text;
        }
    }
}
