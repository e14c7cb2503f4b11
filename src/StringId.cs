namespace DriverManager
{
    /// <summary>
    /// String table of the drivers' messages (hidden: an id stands for its text).
    /// </summary>
    public static class StringId
    {
        public static string GetStringId(int id)
        {
            return id.ToString();
        }
    }
}
