using System.Collections.Concurrent;

namespace DbManager
{
    /// <summary>
    /// Hands out the database operations classes.
    /// </summary>
    public static class DbManager
    {
        #region [ properties ]

        private static readonly ConcurrentDictionary<Type, object> _instances = new ConcurrentDictionary<Type, object>();

        #endregion [ properties ]

        #region [ Methods ]

        /// <summary>
        /// The shared operations class that implements the interface T.
        /// </summary>
        public static void Instance<T>(out T instance)
        {
            instance = (T)_instances.GetOrAdd(typeof(T), t => Activator.CreateInstance(typeof(DbManager).Assembly.GetTypes().First(c => c.IsClass && t.IsAssignableFrom(c))));
        }

        #endregion [ Methods ]
    }
}
