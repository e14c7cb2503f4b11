namespace DriverManager
{
    /// <summary>
    /// Language string table (hidden: an id stands for its text).
    /// </summary>
    public static class GlobleResourceLanguage
    {
        public static string GetLanguage(int id)
        {
            return id.ToString();
        }
    }
}
