namespace DriverLibrary
{
    /// <summary>
    /// State of the running application.
    /// </summary>
    public static class Kc
    {
        /// <summary>
        /// The application's current product.
        /// </summary>
        public static class AppServer
        {
            /// <summary>Name of the product in use (empty until the host sets it).</summary>
            public static string CurProductName { get; set; } = string.Empty;
        }
    }
}
