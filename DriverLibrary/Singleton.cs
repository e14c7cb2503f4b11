namespace DriverLibrary
{
    /// <summary>
    /// One shared instance of T, built on first use. A constructor that throws leaves no instance,
    /// so the next use tries again.
    /// </summary>
    public class Singleton<T> where T : class, new()
    {
        private static readonly object _lock = new object();
        private static T _instance;

        public static T Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                            _instance = new T();
                    }
                }
                return _instance;
            }
        }
    }
}
