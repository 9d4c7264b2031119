namespace BELRAVEL
{
    /// <summary>
    /// One registered instance per type; GetInstance gives null until SetInstance is called.
    /// </summary>
    public static class Singleton< T > where T : class
    {
        private static T sInstance;

        public static T GetInstance()
        {
            return sInstance;
        }

        public static void SetInstance( T _instance )
        {
            sInstance = _instance;
        }
    }
}
