namespace DriverManager
{
    /// <summary>
    /// The program's text table. Its texts are hidden: an entry answers "Key" + its id.
    /// </summary>
    public static class LocalizationHelper
    {
        public static string GetChineseItem(int id)
        {
            return "Key" + id;
        }
    }
}
