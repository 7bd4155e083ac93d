/*
 * Process-wide values by key, readable and writable from any thread; a later Set of a key replaces
 * the earlier value.
 */
using System.Collections.Concurrent;

namespace MqUtilsNET
{
    /// <summary>
    /// Application-wide values, kept for the life of the process.
    /// </summary>
    public static class GlobalVariables
    {
        private static readonly ConcurrentDictionary<string, object> _values = new ConcurrentDictionary<string, object>();

        public static void Set(string key, object value)
        {
            _values[key] = value;
        }

        public static object Get(string key)
        {
            object value;
            // An unset key and a key set to null both give null.
            return _values.TryGetValue(key, out value) ? value : null;
        }
    }
}
