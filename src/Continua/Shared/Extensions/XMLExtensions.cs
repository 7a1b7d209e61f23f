/*
 * Reads typed values from attributes of LINQ to XML elements, falling back to a default when an
 * attribute is absent or blank. The ReadAttribute overloads return the value directly and let
 * parse errors throw. The TryReadAttribute overloads parse with TryParse and report failure
 * through a bool and a short reason word instead. The overload is picked by the type of the
 * defaultValue or result argument. Numbers are read in the current culture unless a format
 * provider is given.
 */
using System;
using System.Xml.Linq;

namespace Continua.Shared.Extensions
{
    public static class XMLExtensions
    {
        public static bool HasAttribute(this XElement element, string attributeName)
        {
            return element.Attribute(attributeName) != null;
        }

        /// <summary>
        /// Helper method to assist with easier Xml coding.
        /// </summary>
        public static string ReadAttribute(this XElement element, string attributeName, string defaultValue = "")
        {
            // Only a missing attribute gives defaultValue; an attribute that is present but empty
            // returns its empty text.
            var attr = element.Attribute(attributeName);
            if (attr == null)
            {
                return defaultValue;
            }
            return attr.Value;
        }

        /// <summary>
        /// Helper method to assist with easier Xml coding.
        /// </summary>
        public static int ReadAttribute(this XElement element, string attributeName, int defaultValue = 0, IFormatProvider formatProvider = null)
        {
            var attr = element.Attribute(attributeName);
            if (attr == null || string.IsNullOrWhiteSpace(attr.Value))
            {
                return defaultValue;
            }
            // Text that is not an integer, or is outside Int32 range, makes int.Parse throw
            // (FormatException or OverflowException).
            return (formatProvider != null ? int.Parse(attr.Value, formatProvider) : int.Parse(attr.Value));
        }

        /// <summary>
        /// Helper method to assist with easier Xml coding.
        /// </summary>
        public static bool ReadAttribute(this XElement element, string attributeName, bool defaultValue = false)
        {
            var attr = element.Attribute(attributeName);
            if (attr == null || string.IsNullOrWhiteSpace(attr.Value))
            {
                return defaultValue;
            }
            // bool.Parse takes "true" or "false" in any letter case; other text such as "1" or
            // "yes" throws FormatException.
            return bool.Parse(attr.Value);
        }

        public static decimal ReadAttribute(this XElement element, string attributeName, decimal defaultValue = 0, IFormatProvider formatProvider = null)
        {
            var attr = element.Attribute(attributeName);
            if (attr == null || string.IsNullOrWhiteSpace(attr.Value))
            {
                return defaultValue;
            }
            // Without a provider the current culture decides which character is the decimal
            // separator, so the same text, such as "1.5", can be read differently on machines with
            // other cultures.
            return (formatProvider != null ? decimal.Parse(attr.Value, formatProvider) : decimal.Parse(attr.Value));
        }

        public static bool TryReadAttribute(this XElement element, string attributeName, out int result, out string failureReason, int defaultValue = 0, IFormatProvider formatProvider = null)
        {
            // result starts as defaultValue and keeps it for the "missing" and "empty" outcomes; a
            // failed int.TryParse overwrites it with 0.
            result = defaultValue;
            failureReason = string.Empty;
            var attr = element.Attribute(attributeName);
            if (attr == null)
            {
                failureReason = "missing";
                return false;
            }
            if (string.IsNullOrWhiteSpace(attr.Value))
            {
                failureReason = "empty";
                return false;
            }
            if (formatProvider == null)
            {
                if (!int.TryParse(attr.Value, out result))
                {
                    failureReason = "not an integer";
                    return false;
                }

                return true;
            }
            else
            {
                // NumberStyles.Integer allows surrounding white space and a leading sign but no
                // group separators, the same style the provider-less TryParse uses; only the
                // culture differs.
                if (!int.TryParse(attr.Value, System.Globalization.NumberStyles.Integer, formatProvider, out result))
                {
                    failureReason = "not an integer";
                    return false;
                }

                return true;
            }
        }

        public static bool TryReadAttribute(this XElement element, string attributeName, out bool result, out string failureReason, bool defaultValue = false)
        {
            result = defaultValue;
            failureReason = string.Empty;
            var attr = element.Attribute(attributeName);
            if (attr == null)
            {
                failureReason = "missing";
                return false;
            }
            if (string.IsNullOrWhiteSpace(attr.Value))
            {
                failureReason = "empty";
                return false;
            }

            // A failed bool.TryParse sets result to false whatever defaultValue was; the reason
            // word for this case is "boolean".
            if (!bool.TryParse(attr.Value, out result))
            {
                failureReason = "boolean";
                return false;
            }
            return true;
        }

        public static bool TryReadAttribute(this XElement element, string attributeName, out decimal result, out string failureReason, decimal defaultValue = 0, IFormatProvider formatProvider = null)
        {
            result = defaultValue;
            failureReason = string.Empty;
            var attr = element.Attribute(attributeName);
            if (attr == null)
            {
                failureReason = "missing";
                return false;
            }
            if (string.IsNullOrWhiteSpace(attr.Value))
            {
                failureReason = "empty";
                return false;
            }
            if (formatProvider == null)
            {
                if (!decimal.TryParse(attr.Value, out result))
                {
                    failureReason = "not an number";
                    return false;
                }

                return true;
            }
            else
            {
                // NumberStyles.Number allows a sign, group separators and a decimal point but no
                // exponent, matching the provider-less call; only the culture differs.
                if (!decimal.TryParse(attr.Value, System.Globalization.NumberStyles.Number, formatProvider, out result))
                {
                    failureReason = "not an number";
                    return false;
                }

                return true;
            }
        }
    }
}
