namespace DriverManager
{
    /// <summary>
    /// String table of the drivers' messages (hidden: an entry answers "Key" + its id).
    /// </summary>
    public static class StringId
    {
        public static string GetStringId(int id)
        {
            return "Key" + id;
        }
    }
}
