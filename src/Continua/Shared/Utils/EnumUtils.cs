/*
 * Turns enum values into their names, or into the text of their Description attributes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace Continua.Shared.Utils
{
    public class EnumUtils
    {
        public static string TypeSafeGetName<T>(T value)
        {
            // Returns null for a value with no named member.
            return Enum.GetName(typeof(T), value);
        }

        /// <summary>
        /// Because this is an iterator, the enum check and its exception run only when the result
        /// is first enumerated.
        /// </summary>
        public static IEnumerable<string> GetStringValues<TEnum>() where TEnum : struct, IConvertible
        {
            if (!typeof(TEnum).IsEnum)
            {
                throw new InvalidOperationException();
            }

            var values = (TEnum[])Enum.GetValues(typeof(TEnum));
            foreach (var v in values)
            {
                yield return GetDescription(v);
            }
        }

        /// <summary>
        /// Fetch the bound Description attached to the bound Enum Item
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string GetDescription<TEnum>(TEnum value) where TEnum : struct, IConvertible
        {
            // For a value with no name of its own, such as combined flags, ToString matches no
            // member. GetMember then returns nothing, so the plain ToString text is returned.
            var members = value.GetType().GetMember(value.ToString());
            var attributes = members.FirstOrDefault()?.GetCustomAttribute<DescriptionAttribute>();
            return attributes == null ? value.ToString() : attributes.Description;
        }
    }
}
