/*
 * Adds a generic GetCustomAttributes overload to any ICustomAttributeProvider that returns the
 * provider's attributes of type T, optionally including inherited ones, already cast.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Geode.WPF
{
    public static class AssemblyExtension 
    {
        public static IEnumerable<T> GetCustomAttributes<T>(
            this ICustomAttributeProvider provider, bool inherit) where T : Attribute
        {
            var tAttrType = typeof(T);
            var attrs = provider.GetCustomAttributes(tAttrType, inherit);
            return attrs.OfType<T>();
        }
    }
}
