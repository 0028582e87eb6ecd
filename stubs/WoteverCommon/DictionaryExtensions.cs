// Stand-in for the GetValueOrDefault extension of the shared WoteverCommon library, which no
// package registry serves; only the one method that SerialPortDescriptionHelper calls is here.
using System.Collections.Generic;

namespace WoteverCommon.Extensions
{
    public static class DictionaryExtensions
    {
        /// <summary>
        /// Returns the value stored under the key, or defaultValue when the key is not there.
        /// </summary>
        public static TValue GetValueOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue)
        {
            TValue value;
            return dictionary.TryGetValue(key, out value) ? value : defaultValue;
        }
    }
}
