/*
 * Wraps a time of day as a queryable descriptor: every stored or derived DateTime keeps only its
 * hour, minute, second, millisecond and Kind, with the date part taken from
 * Constants.MinDateTimeLocal so that two times compare by clock time alone. TryGetMember hands out
 * property and function descriptors whose callbacks later receive this descriptor as their parent,
 * so each callback goes back through GetParentValueAsTime to read and normalise the value.
 * TryParseValue turns text into a local DateTime by trying several exact patterns and then general
 * parsing. EqualTo, GreaterThan and LessThan normalise the other operand the same way before
 * comparing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Continua.Shared.Constants;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;

namespace Continua.Shared.Descriptors
{
    public class TimeDescriptor : ObjectDescriptor
    {
        /// <summary>
        /// Null only when the parameterless constructor was used, in which case GetValue defers to
        /// Parent; the other constructors always store a value.
        /// </summary>
        private readonly DateTime? _value;

        public TimeDescriptor()
        {
            _value = null;
        }

        /// <summary>
        /// A null argument stores MinDateTimeLocal instead of null, so, unlike the parameterless
        /// constructor, GetValue never falls back to Parent for this instance.
        /// </summary>
        public TimeDescriptor(DateTime? value)
        {
            _value = value != null ?
                new DateTime(Constants.Constants.MinDateTimeLocal.Year, Constants.Constants.MinDateTimeLocal.Month, Constants.Constants.MinDateTimeLocal.Day, value.Value.Hour,
                    value.Value.Minute, value.Value.Second, value.Value.Millisecond, value.Value.Kind) :
                Constants.Constants.MinDateTimeLocal;
        }

        public TimeDescriptor(DateTime value)
        {
            _value = new DateTime(Constants.Constants.MinDateTimeLocal.Year, Constants.Constants.MinDateTimeLocal.Month, Constants.Constants.MinDateTimeLocal.Day, value.Hour,
                value.Minute, value.Second, value.Millisecond, value.Kind);
        }

        public override IDescriptor Parent { get; set; }
        /// <summary>
        /// Returns -1 when HasBeenSet reports the parent value as unset; an unknown property name
        /// throws a QueryException only after the parent value has been read.
        /// </summary>
        protected object GetTimeNumericPropertyFunc(IDescriptor parent, string propertyName)
        {
            var parentValue = GetParentValueAsTime(parent, $"property {propertyName}");

            if (!parentValue.HasBeenSet())
                return -1;
            
            // The stored time is placed on today's date and converted to local time; a Utc value
            // changes its clock time here, while a Local value stays the same.
            var now = DateTime.Now;
            var parentValueToLocalTime =
                new DateTime(now.Year, now.Month, now.Day, parentValue.Hour, parentValue.Minute, parentValue.Second,
                    parentValue.Millisecond, parentValue.Kind).ToLocalTime();
            // A time later than now is taken as yesterday's, so the "ago" results are never
            // negative: at 10:30 with a stored 14:00, the time becomes yesterday 14:00 and
            // HoursAgo is floor(20.5) = 20.
            if (now < parentValueToLocalTime)
                parentValueToLocalTime = parentValueToLocalTime.AddDays(-1);
            // Lower-casing happens here because the lambda in TryGetMember passes the name in its
            // original casing.
            switch (propertyName.ToLower())
            {
                case "hour":
                    return parentValue.Hour;

                case "minute":
                    return parentValue.Minute;

                case "second":
                    return parentValue.Second;

                case "millisecond":
                    return parentValue.Millisecond;

                case "hoursago":
                    return (int) Math.Floor(now.Subtract(parentValueToLocalTime).TotalHours);

                case "minutesago":
                    return (int) Math.Floor(now.Subtract(parentValueToLocalTime).TotalMinutes);

                case "secondsago":
                    return (int) Math.Floor(now.Subtract(parentValueToLocalTime).TotalSeconds);

                default:
                    throw new QueryException($"Property '{propertyName}' not recognised on '{parent.FullPath}'");
            }
        }
        /// <summary>
        /// Throws when the parent is missing, is null-valued or holds text that TryParseValue
        /// rejects; a parent that is not a TimeDescriptor, or whose text is empty, yields
        /// MinDateTimeLocal.
        /// </summary>
        private DateTime GetParentValueAsTime(IDescriptor parent, string objectName)
        {
            if (parent == null)
                throw new QueryException($"Parent is missing for {objectName}");

            if (!(parent is TimeDescriptor parentTextDescriptor))
                return Constants.Constants.MinDateTimeLocal;

            var parentValue = parentTextDescriptor.GetObject(); 

            if (parentValue == null)
                throw new QueryException($"Parent '{parent.FullPath}' has no value for {objectName}");

            if (parentValue is DateTime v)
            {
                // ToLocalTime treats an Unspecified value as UTC, so marking it Local keeps the
                // later conversions from shifting the clock time.
                if (v.Kind == DateTimeKind.Unspecified)
                    return DateTime.SpecifyKind(v, DateTimeKind.Local);
                
                return v;
            }

            if (string.IsNullOrEmpty(parentValue.ToString()))
                return Constants.Constants.MinDateTimeLocal;
            
            if (!TryParseValue(parentValue.ToString(), out var result))
                throw new QueryException($"Parent does not evaluate to the correct type (datetime) for {objectName}");

            // Parsed text may carry today's date or any other, so only the time components and
            // Kind are kept, matching the constructors.
            return new DateTime(Constants.Constants.MinDateTimeLocal.Year, Constants.Constants.MinDateTimeLocal.Month, Constants.Constants.MinDateTimeLocal.Day, result.Hour,
                result.Minute, result.Second, result.Millisecond, result.Kind);
        }
        
        /// <summary>
        /// Expects an already lower-cased name; any other name gives an empty description.
        /// </summary>
        private string GetDescription(string lcMemberName)
        {
            switch (lcMemberName)
            {
                case "hour":
                case "minute":
                case "second":
                case "millisecond":
                    return $"The {lcMemberName} component of the time";

                case "hoursago":
                    return $"The number of hours which have passed since the time";

                case "minutesago":
                    return $"The number of minutes which have passed since the time";

                case "secondsago":
                    return $"The number of seconds which have passed since the time";

                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// A null name lowers to null, matches no case and returns false. Each call builds a fresh
        /// descriptor that holds this instance and resolves its value only when invoked.
        /// </summary>
        public override bool TryGetMember(string name, out IDescriptor descriptor)
        {
            descriptor = null;
            var lcName = name?.ToLower();
            switch (lcName)
            {
                case "hour":
                case "minute":
                case "second":
                case "millisecond":
                case "hoursago":
                case "minutesago":
                case "secondsago":
                    descriptor = new PropertyValueDescriptor(this, new NumericDescriptor(), parent => GetTimeNumericPropertyFunc(parent, name),
                        GetDescription(lcName));
                    return true;

                case "format":
                    // Format takes one string parameter, the .NET date and time format string.
                    var definitions = new[] {new ParameterDefinition("formatString", typeof(string), true)};
                    descriptor =
                        new FunctionDescriptor(this, new TextDescriptor(), FormatFunc, definitions, "Converts the value of the current time value to its equivalent string representation using the specified format");
                    return true;
                
                case "toshorttimestring":
                    descriptor =
                        new FunctionDescriptor(this, new TextDescriptor(), ToShortTimeStringFunc, new ParameterDefinition[] {}, "Converts the value of the current time value to its equivalent short time string representation");
                    return true;
                
                case "tolongtimestring":
                    descriptor =
                        new FunctionDescriptor(this, new TextDescriptor(), ToLongTimeStringFunc, new ParameterDefinition[] {}, "Converts the value of the current time value to its equivalent long time string representation");
                    return true;
            }

            return false;
        }

        public override bool HasMembers()
        {
            return true;
        }

        public override bool IsValueType()
        {
            return true;
        }
        
        /// <summary>
        /// The parameter count is checked before the unset test, so two parameters throw even when
        /// the value is unset.
        /// </summary>
        protected object FormatFunc(IDescriptor parent, string[] parameters)
        {
            var parentValue = GetParentValueAsTime(parent, "function Format");

            if (parameters.Length > 1)
                throw new QueryException($"Too many parameters provided for Format function on '{parent.FullPath}'");
            if (!parentValue.HasBeenSet())
                return string.Empty;
            // With no format string, the local time is written with the current culture's default
            // DateTime pattern, which includes the normalised date.
            if (parameters.Length < 1)
                return parentValue.ToLocalTime().ToString();
            // An invalid pattern such as "%" raises FormatException, which is rethrown as a
            // QueryException naming the pattern.
            try
            {
                return parentValue.ToLocalTime().ToString(parameters[0]);
            }
            catch (FormatException)
            {
                throw new QueryException($"Invalid format '{parameters[0]}' provided for Format function on '{parent.FullPath}'");
            }
        }
        
        /// <summary>
        /// Rejects any parameter, then returns an empty string for an unset value or the culture's
        /// long time text of the local time.
        /// </summary>
        protected object ToLongTimeStringFunc(IDescriptor parent, string[] parameters)
        {
            var parentValue = GetParentValueAsTime(parent, "function ToLongTimeString");

            if (parameters.Length != 0)
                throw new QueryException($"Too many parameters provided for ToLongTimeString function on '{parent.FullPath}'");
            
            if (!parentValue.HasBeenSet())
                return string.Empty;
            return parentValue.ToLocalTime().ToLongTimeString();
        }
        
        /// <summary>
        /// Same checks as ToLongTimeStringFunc, producing the culture's short time text.
        /// </summary>
        protected object ToShortTimeStringFunc(IDescriptor parent, string[] parameters)
        {
            var parentValue = GetParentValueAsTime(parent, "function ToShortTimeString");

            if (parameters.Length != 0)
                throw new QueryException($"Too many parameters provided for ToShortTimeString function on '{parent.FullPath}'");
            
            if (!parentValue.HasBeenSet())
                return string.Empty;
            return parentValue.ToLocalTime().ToShortTimeString();
        }

        /// <summary>
        /// Returns the normalised DateTime, an empty string when IsMinValue holds for it, or the
        /// parent's object when no value was stored.
        /// </summary>
        public override object GetValue()
        {
            if (_value != null)
            {
                if (_value.Value.IsMinValue()) return string.Empty;

                return new DateTime(Constants.Constants.MinDateTimeLocal.Year, Constants.Constants.MinDateTimeLocal.Month, Constants.Constants.MinDateTimeLocal.Day,
                    _value.Value.Hour, _value.Value.Minute, _value.Value.Second, _value.Value.Millisecond,
                    _value.Value.Kind);
            }

            return Parent?.GetObject();
        }

        public override IEnumerable<string> GetMemberNames()
        {
            return new[]
            {
                "Hour",
                "Minute",
                "Second",
                "Millisecond",
                "HoursAgo",
                "MinutesAgo",
                "SecondsAgo",
                "Millisecond",
                "Format",
                "ToShortTimeString",
                "ToLongTimeString"
            };
        }

        /// <summary>
        /// Blank text fails at once; parsed text yields a DateTimeDescriptor holding the full
        /// parsed value, date included, rather than a TimeDescriptor.
        /// </summary>
        public override bool TryCoerce(string value, out IDescriptor descriptor)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                descriptor = null;
                return false;
            }

            if (TryParseValue(value, out var dateTime))
            {
                descriptor = new DateTimeDescriptor(dateTime, true);
                return true;
            }

            descriptor = null;
            return false;
        }

        /// <summary>
        /// Tries the patterns in a fixed order and returns at the first match, each time converting
        /// to local time: ISO UTC date and time, UTC time with a Z suffix, plain time, then general
        /// parsing, each first in the current culture and then in the invariant culture. On failure
        /// result stays MinDateTimeLocal.
        /// </summary>
        public static bool TryParseValue(string value, out DateTime result)
        {
            result = Constants.Constants.MinDateTimeLocal;
            if (string.IsNullOrWhiteSpace(value))
                return false;

            var trimmedValue = value.Trim();

            var ci = System.Globalization.CultureInfo.GetCultureInfo(CultureInfo.CurrentCulture.Name);
            // AssumeUniversal with AdjustToUniversal yields a Utc value, so ToLocalTime applies
            // the machine's offset: "2020-01-01T12:00:00Z" becomes 13:00 in a zone one hour ahead
            // of UTC.
            if (DateTime.TryParseExact(trimmedValue, "yyyy-MM-dd'T'HH:mm:ss'Z'", ci, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var ud))
            {
                result = ud.ToLocalTime();
                return true;
            }

            if (DateTime.TryParseExact(trimmedValue, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var id))
            {
                result = id.ToLocalTime();
                return true;
            }
            
            if (DateTime.TryParseExact(trimmedValue, "HH:mm:ss'Z'", ci, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var gd))
            {
                result = gd.ToLocalTime();
                return true;
            }
            
            if (DateTime.TryParseExact(trimmedValue, "HH:mm:ss'Z'", CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var gi))
            {
                result = gi.ToLocalTime();
                return true;
            }
            
            // A plain time is read as local, moved to UTC by AdjustToUniversal and converted back,
            // which gives the same clock time as the input.
            if (DateTime.TryParseExact(trimmedValue, "HH:mm:ss", ci, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeLocal, out var cd))
            {
                result = cd.ToLocalTime();
                return true;
            }
            
            if (DateTime.TryParseExact(trimmedValue, "HH:mm:ss", CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeLocal, out var ci2))
            {
                result = ci2.ToLocalTime();
                return true;
            }
            
            // General parsing accepts anything the culture understands, including values with a
            // date, offset or AM/PM designator.
            if(DateTime.TryParse(trimmedValue, ci, System.Globalization.DateTimeStyles.AssumeLocal, out var cld))
            {
                result = cld.ToLocalTime();
                return true;
            }
            if(DateTime.TryParse(trimmedValue, CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out var ild))
            {
                result = ild.ToLocalTime();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes the local clock time with the culture's long time pattern "T"; an unset value
        /// gives an empty string.
        /// </summary>
        public override string ToString()
        {
            if (!_value.HasBeenSet())
                return string.Empty;

            var value = _value.Value;
            if (value.Kind == DateTimeKind.Unspecified)
                value = DateTime.SpecifyKind(value, DateTimeKind.Local);
            
            var valueInLocalTime = value.ToLocalTime();
            var d = new DateTime(Constants.Constants.MinDateTimeLocal.Year, Constants.Constants.MinDateTimeLocal.Month, Constants.Constants.MinDateTimeLocal.Day, valueInLocalTime.Hour, valueInLocalTime.Minute, valueInLocalTime.Second,valueInLocalTime.Millisecond, valueInLocalTime.Kind);
            var dateTimeCI = System.Globalization.CultureInfo.GetCultureInfo(CultureInfo.CurrentCulture.Name);
            return d.ToString("T", dateTimeCI);
        }
        
        private bool TryGetValue(IDescriptor descriptor, out DateTime value)
        {
            // Only a DateTime from GetValue is used. A TimeDescriptor set to MinDateTimeLocal
            // returns an empty string there instead, and is not comparable.
            if (descriptor is TimeDescriptor timeDescriptor && timeDescriptor.GetValue() is DateTime timeValue)
            {
                value = timeValue;
                return true;
            }
            
            // A DateTimeDescriptor operand is cut down to its time of day, with Unspecified taken
            // as Local.
            if (descriptor is DateTimeDescriptor dateTimeDescriptor && dateTimeDescriptor.GetValue() is DateTime offending)
            {
                var dateTimeKind = offending.Kind == DateTimeKind.Unspecified ? DateTimeKind.Local : offending.Kind;
                value = new DateTime(Constants.Constants.MinDateTimeLocal.Year, Constants.Constants.MinDateTimeLocal.Month, Constants.Constants.MinDateTimeLocal.Day,
                    offending.Hour, offending.Minute, offending.Second, offending.Millisecond, dateTimeKind);
                return true;
            }

            value = default;
            return false;
        }

        /// <summary>
        /// DateTime comparison looks only at ticks, not Kind, so a Utc and a Local value with the
        /// same clock time are equal. A null _value makes all three comparisons false.
        /// </summary>
        public override bool EqualTo(IDescriptor other)
        {
            if (TryGetValue(other, out var otherValue))
                return _value == GetComparableDate(otherValue);

            return false;
        }

        public override bool GreaterThan(IDescriptor other)
        {
            if (TryGetValue(other, out var otherValue))
                return _value > GetComparableDate(otherValue);

            return false;
        }

        public override bool LessThan(IDescriptor other)
        {
            if (TryGetValue(other, out var otherValue))
                return _value < GetComparableDate(otherValue);

            return false;
        }
        /// <summary>
        /// Maps a value for which IsMinValue holds to MinDateTimeLocal; any other value keeps only
        /// its time and a Kind in which Unspecified becomes Local.
        /// </summary>
        private DateTime GetComparableDate(DateTime other)
        {
            if (other.IsMinValue())
                return Constants.Constants.MinDateTimeLocal;

            var dateTimeKind = other.Kind == DateTimeKind.Unspecified ? DateTimeKind.Local : other.Kind;
            return new DateTime(Constants.Constants.MinDateTimeLocal.Year, Constants.Constants.MinDateTimeLocal.Month, Constants.Constants.MinDateTimeLocal.Day,
                other.Hour, other.Minute, other.Second, other.Millisecond, dateTimeKind);
        }
    }
}
