namespace DriverManager
{
    /// <summary>
    /// Language string table (hidden: an entry answers "Key" + its id).
    /// </summary>
    public static class GlobleResourceLanguage
    {
        public static string GetLanguage(int id)
        {
            return "Key" + id;
        }
    }
}
