using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Rebex.CmdParse
{
    /// <summary>
    /// Reads the verb path, options and values that the attributes of an options class declare.
    /// </summary>
    internal static class VerbMetadata
    {
        /// <summary>
        /// Gets the verb path of the type ordered by Index, e.g. ["tunnel", "add"]; empty for the
        /// default options class that carries no verb. On the same Index the most derived class wins.
        /// </summary>
        public static string[] GetVerbPath(Type type)
        {
            var byIndex = new SortedDictionary<int, string>();
            for (var t = type; t != null; t = t.BaseType)
            {
                foreach (var verb in t.GetCustomAttributes<VerbAttribute>(false))
                {
                    if (!byIndex.ContainsKey(verb.Index))
                        byIndex.Add(verb.Index, verb.Name);
                }
            }
            return byIndex.Values.ToArray();
        }

        /// <summary>
        /// Gets the public properties bound to named options, those of the most derived class first.
        /// </summary>
        public static List<KeyValuePair<PropertyInfo, OptionAttribute>> GetOptions(Type type)
        {
            var result = new List<KeyValuePair<PropertyInfo, OptionAttribute>>();
            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var option = property.GetCustomAttribute<OptionAttribute>(true);
                if (option != null)
                    result.Add(new KeyValuePair<PropertyInfo, OptionAttribute>(property, option));
            }
            return result;
        }

        /// <summary>
        /// Gets the public properties bound to positional values, ordered by their Index.
        /// </summary>
        public static List<KeyValuePair<PropertyInfo, ValueAttribute>> GetValues(Type type)
        {
            var result = new List<KeyValuePair<PropertyInfo, ValueAttribute>>();
            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var value = property.GetCustomAttribute<ValueAttribute>(true);
                if (value != null)
                    result.Add(new KeyValuePair<PropertyInfo, ValueAttribute>(property, value));
            }
            return result.OrderBy(p => p.Value.Index).ToList();
        }

        /// <summary>
        /// Formats the option's names as typed, e.g. "-i|--in" or "--verbose".
        /// </summary>
        public static string FormatNames(OptionAttribute option)
        {
            return option.ShortName.HasValue
                ? "-" + option.ShortName.Value + "|--" + option.LongName
                : "--" + option.LongName;
        }

        /// <summary>
        /// Returns true for options given without a value (bool and bool?).
        /// </summary>
        public static bool IsFlag(PropertyInfo property)
        {
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            return type == typeof(bool);
        }
    }
}
