/*
 * Lists the values of an enum type and maps each value to the text of its DescriptionAttribute,
 * falling back to the value's name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace LorroMex.Core.Extensions
{
    public static class EnumExtension
    {
        public static IEnumerable<T> GetList<T>() where T : struct, Enum => 
            Enum.GetValues(typeof(T)).Cast<T>();

        /// <summary>
        /// ToList evaluates the descriptions once, when this is called.
        /// </summary>
        public static IEnumerable<string> GetListOfDescription<T>() where T : struct, Enum => 
            GetList<T>().Select(i => i.GetDescription()).ToList();

        /// <summary>
        /// The receiver only fixes T; its value is ignored.
        /// </summary>
        public static IEnumerable<T> List<T>(this T enumValue) where T : struct, Enum =>
            GetList<T>();

        public static IEnumerable<string> ListOfDescriptions<T>(this T enumValue) where T : struct, Enum =>
            GetListOfDescription<T>();

        public static string GetDescription(this Enum value)
        {
            // Looks up the field named by ToString. A value with no single named field, such as a
            // flag combination or an undefined number, finds none, so its ToString text is
            // returned.
            if (value.GetType().GetRuntimeField(value.ToString())?.GetCustomAttributes(typeof(DescriptionAttribute), false) is DescriptionAttribute[] attributes && attributes.Any())
            {
                return attributes.First().Description;
            }

            return value.ToString();
        }
    }
}
