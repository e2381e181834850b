/*
 * Lookup helpers that return null for a missing key instead of throwing KeyNotFoundException.
 * Reference-type values come back as plain null and value-type values as an empty Nullable, with
 * overloads for both Dictionary and IReadOnlyDictionary. A get-or-add helper runs its factory only
 * when the key is missing.
 */
using System;
using System.Collections.Generic;

namespace LorroMex
{
    public static class DictionaryExtensions
    {
        /// <summary>
        /// 尝试获取指定键对应的类型为<typeparamref name="TValue"/>的值，如果无法找到则返回null
        /// </summary>
        /// <typeparam name="TKey">Dictionary的键的类型 </typeparam>
        /// <typeparam name="TValue">Dictionary的值的类型(引用类型) </typeparam>
        public static TValue TryGetValue1<TKey, TValue>(this Dictionary<TKey, TValue> dict, TKey key)
            where TValue : class
        {
            // A key that is present but mapped to null also returns null, so the caller cannot
            // tell it from a missing key; the lookup is done twice, first ContainsKey and then the
            // indexer.
            if (!dict.ContainsKey(key))
                return null;
            else
                return dict[key];
        }

        /// <summary>
        /// 尝试获取指定键对应的类型为<typeparamref name="TValue"/>的值，如果无法找到则返回null
        /// </summary>
        /// <typeparam name="TKey">Dictionary的键的类型 </typeparam>
        /// <typeparam name="TValue">Dictionary的值的类型(值类型) </typeparam>
        public static TValue? TryGetValue2<TKey, TValue>(this Dictionary<TKey, TValue> dict, TKey key) where TValue : struct
        {
            // For example, a Dictionary<string,int> holding "a" mapped to 0 gives 0 for "a" and
            // null for "b", so a stored zero stays distinct from a missing key.
            if (!dict.ContainsKey(key))
                return null;
            else
                return dict[key];
        }

        public static TValue TryGetValue1<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> dict, TKey key)
            where TValue : class
        {
            if (!dict.ContainsKey(key))
                return null;
            else
                return dict[key];
        }

        /// <summary>
        /// 尝试获取指定键对应的类型为<typeparamref name="TValue"/>的值，如果无法找到则返回null
        /// </summary>
        /// <typeparam name="TKey">Dictionary的键的类型 </typeparam>
        /// <typeparam name="TValue">Dictionary的值的类型(值类型) </typeparam>
        public static TValue? TryGetValue2<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> dict, TKey key)
            where TValue : struct
        {
            if (!dict.ContainsKey(key))
                return null;
            else
                return dict[key];
        }

        public static TValue GetOrCreateValue<TKey, TValue>(this Dictionary<TKey, TValue> dict,
            TKey key, Func<TValue> createDefault)
        {
            // createDefault runs only when the key is absent; if it throws, nothing is added, and
            // whatever it returns is stored and returned as is.
            if (dict.ContainsKey(key))
                return dict[key];
            else
            {
                var value = createDefault();
                dict.Add(key, value);

                return value;
            }
        }
    }
}
