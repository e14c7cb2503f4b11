using System.Globalization;

namespace DriverLibrary
{
    /// <summary>
    /// The user interface language.
    /// </summary>
    public static class Language
    {
        /// <summary>True when the interface language is Chinese.</summary>
        public static bool IsCn
        {
            get { return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh"; }
        }

        /// <summary>
        /// The text of a message key; with no translations loaded, the key itself.
        /// </summary>
        public static string GetString(string key)
        {
            return key;
        }
    }
}
