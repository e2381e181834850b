/*
 * Removes an item from a generic or non-generic list. It returns true only when Contains finds the
 * item and Remove does not throw; a null list throws ArgumentNullException.
 */
namespace System.Collections.Generic
{
    public static class ListExtensions
    {
        /// <summary>
        /// Will attempt to remove item from the given IList. True is returned it succeeds, otherwise false.
        /// </summary>
        public static bool TryRemove<T>(this IList<T> list, T item)
        {
            if (list == null) throw new ArgumentNullException(nameof(list));

            if (list.Contains(item))
            {
                // Any exception from Remove, such as a NotSupportedException from a read-only or
                // fixed-size list, is swallowed and reported as false.
                try
                {
                    list.Remove(item);
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            return false;
        }

        public static bool TryRemove(this IList list, object item)
        {
            if (list == null) throw new ArgumentNullException(nameof(list));

            if (list.Contains(item))
            {
                try
                {
                    list.Remove(item);
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            return false;
        }
    }
}
