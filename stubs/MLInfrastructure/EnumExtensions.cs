// Stand-in for the host application's SDK (PrisaDex.MLInfrastructure): enum display helpers.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace PrisaDex.MLInfrastructure
{
    /// <summary>Display text of enum values.</summary>
    public static class EnumExtensions
    {
        /// <summary>The value's [Description], or its name.</summary>
        public static string GetDescription(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var attribute = field?.GetCustomAttributes(typeof(DescriptionAttribute), false).OfType<DescriptionAttribute>().FirstOrDefault();
            return attribute?.Description ?? value.ToString();
        }

        /// <summary>The values of <paramref name="enumType"/> but <paramref name="excluded"/>, keyed by description.</summary>
        public static List<KeyValuePair<string, Enum>> ToKeyValueList(this Type enumType, Enum[] excluded)
        {
            return Enum.GetValues(enumType).Cast<Enum>()
                       .Where(value => !excluded.Contains(value))
                       .Select(value => new KeyValuePair<string, Enum>(value.GetDescription(), value))
                       .ToList();
        }
    }
}
