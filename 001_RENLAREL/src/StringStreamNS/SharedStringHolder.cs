namespace RENLAREL.StringStreamNS
{
    /// <summary>
    /// Stores the StringHolder inside a singleton. Used if the database is deleted by a garbage collector.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class SharedStringHolder<T> where T: IStringHolder
    {
        private static SharedStringHolder<T> _instance;
        bool _sharedModeEnabled = false;
        T _theStringHolder;
        public SharedStringHolder() { }
        public static SharedStringHolder<T> Instance
        {
            get {
                // Lazy creation without a lock, so two threads reaching this at once can each
                // build an instance.
                if (_instance == null)
                    _instance = new SharedStringHolder<T>();
                return _instance;
            }
        }

        public bool SharedModeEnabled
        {
            get { return _sharedModeEnabled; }
        }
        public T TheStringHolder
        {
            get { return _theStringHolder; }
        }
        /// <summary>
        /// Callers read TheStringHolder only after checking SharedModeEnabled; before this call it
        /// holds the default of T.
        /// </summary>
        public void EnableSharedMode(T stringHolder)
        {
            _sharedModeEnabled = true;
            _theStringHolder = stringHolder;
        }
    }
}
