/*
 * Write helpers for Dictionary. Override replaces any existing entry by removing it and then
 * adding the new one. TryAdd and TryRemove return a bool saying whether the key was absent or
 * present, instead of throwing.
 */
namespace System.Collections.Generic
{
    public static class DictionaryExtensions
    {
        public static void Override<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            if (dictionary.ContainsKey(key))
            {
                dictionary.Remove(key);
            }

            dictionary.Add(key, value);
        }

        public static bool TryAdd<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            if (dictionary.ContainsKey(key))
            {
                // An existing key keeps its old value, and the new value is dropped.
                return false;
            }

            dictionary.Add(key, value);

            return true;
        }

        public static bool TryRemove<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key)
        {
            if (!dictionary.ContainsKey(key))
            {
                return false;
            }

            dictionary.Remove(key);

            return true;
        }
    }
}
