/*
 * Helpers that tolerate null: a dictionary lookup that returns a fallback for a missing key, and
 * ToString calls that put an empty or given string in place of null.
 */
using System.Collections.Generic;

namespace TDPLib
{
    public static class Extensions
    {
        public static TValue GetOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> dic, TKey key, TValue defaultValue = default(TValue))
        {
            // A key that is present but holds a default value still returns that stored value, not
            // defaultValue.
            if (!dic.TryGetValue(key, out var val)) return defaultValue;
            return val;
        }

        public static string ToSafeString(this object obj)
        {
            return (obj ?? string.Empty).ToString();
        }
        
        public static string ToStringOrDefault(this object obj,string defaultValue)
        {
            return (obj ?? defaultValue).ToString();
        }
    }
}
