namespace DriverManager
{
    /// <summary>
    /// The program's text table. Its texts are hidden: an entry answers its id as text.
    /// </summary>
    public static class LocalizationHelper
    {
        public static string GetChineseItem(int id)
        {
            return id.ToString();
        }
    }
}
