/*
 * Builds selectable options from an enum type. Each member name becomes an option value, and its
 * display name comes from a DescriptionAttribute on the member or else from the name run through
 * DeCamelCase. GetValueOptions unwraps Nullable and array types to reach the enum, can tag options
 * with their display names, and drops options whose display names are on an exclusion list. A type
 * that does not resolve to an enum yields an empty array.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

using Continua.Shared.Extensions;

namespace Continua.API.PlugIns
{
    public class EnumPlugInPropertyValueOptionsGetter : IPlugInPropertyValueOptionsGetter
    {
        /// <summary>
        /// Maps one enum value to an option. Enum.GetName returns null for a value with no named
        /// member, such as a combined flags value, so ToString is used instead and that text goes
        /// through GetDisplayName.
        /// </summary>
        protected PlugInPropertyValueOption GetPlugInPropertyValueOptionFromEnumValue(Type enumType, Enum enumValue)
        {
            if (enumType.IsGenericType && enumType.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                enumType = Nullable.GetUnderlyingType(enumType);
            }
            var value = Enum.GetName(enumType, enumValue) ?? enumValue.ToString();
            var displayName = GetDisplayName(enumType, value);

            return new PlugInPropertyValueOption(value, displayName);
        }

        private static string GetDisplayName(Type enumType, string name)
        {
            if (enumType.IsGenericType && enumType.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                enumType = Nullable.GetUnderlyingType(enumType);
            }

            // GetField finds the public field that backs the named member, and only the first
            // DescriptionAttribute on it is used; a name with no field falls through to
            // DeCamelCase.
            FieldInfo fi = enumType.GetField(name);
            if (fi != null)
            {
                IEnumerable<DescriptionAttribute> attributes = fi.GetCustomAttributes(typeof(DescriptionAttribute), false).Cast<DescriptionAttribute>();
                DescriptionAttribute first = attributes.FirstOrDefault();
                if (first != null)
                {
                    return first.Description;
                }
            }
            return name.DeCamelCase();
        }

        public virtual IEnumerable<PlugInPropertyValueOption> GetValueOptions(Type targetType, Type pluginType = null, string tagFilter = null, string blankSelectionText = null, string excludeDisplayNames = null, bool isRequired = false)
        {
            var tType = targetType;
            if (tType.IsGenericType && tType.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                tType = Nullable.GetUnderlyingType(tType);
            }

            // Arrays are checked after Nullable and their element type is unwrapped again,
            // so Nullable<E>[] still reaches an enum type through its element type.
            if (tType.IsArray)
            {
                tType = tType.GetElementType();
                tType = Nullable.GetUnderlyingType(tType) ?? tType;
            }

            if (tType.IsEnum)
            {
                var values = Enum.GetNames(tType).Select(x =>
                {
                    var displayName = GetDisplayName(tType, x);
                    var option = new PlugInPropertyValueOption(x, displayName);
                    // Only the exact text _TagWithDisplayName, in any letter case, sets Tag; any
                    // other tagFilter leaves Tag unset.
                    if (tagFilter != null && tagFilter.Equals("_TagWithDisplayName", StringComparison.OrdinalIgnoreCase))
                    {
                        option.Tag = displayName;
                    }

                    return option;
                });

                // Exclusions are compared with display names, not enum names, ignoring case, after
                // the SplitWithDelimiters extension splits the list on commas.
                if (!string.IsNullOrWhiteSpace(excludeDisplayNames))
                {
                    var excludeDisplayNamesArray = excludeDisplayNames.SplitWithDelimiters(
                        new[] { ',' },
                        '"',
                        '\0',
                        StringSplitOptions.RemoveEmptyEntries,
                        true,
                        true
                    ).ToArray();
                    if (excludeDisplayNamesArray.Length > 0)
                    {
                        values = values.Where(x => !excludeDisplayNamesArray.Any(excludeValue => x.DisplayName.Equals(excludeValue, StringComparison.OrdinalIgnoreCase)));
                    }
                }
                // ToArray runs the deferred Select and Where once, so the returned options are
                // fixed at this point.
                return values.ToArray();
            }
            return new PlugInPropertyValueOption[] { };
        }
    }
}
