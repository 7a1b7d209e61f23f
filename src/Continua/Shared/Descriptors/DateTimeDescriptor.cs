/*
 * Exposes a date/time value to queries. TryGetMember resolves members such as Day, DaysAgo, Format
 * or UTC by name into property or function descriptors, and their callbacks read the date back
 * from their parent through GetParentValueAsDateTime. The value is either held in _value or, when
 * the parameterless constructor left it null, taken from Parent. TryParseValue turns text into
 * dates, trying a UTC round-trip pattern first and then culture-based parsing. Comparisons reduce
 * both sides to DateTime and let a date-only or time-only operand borrow the missing part from
 * this value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;

namespace Continua.Shared.Descriptors
{
    public class DateTimeDescriptor : ObjectDescriptor
    {
        /// <summary>
        /// Null only after the parameterless constructor, in which case GetValue falls back to
        /// Parent. The other two constructors always store a value.
        /// </summary>
        private readonly DateTime? _value;
        /// <summary>
        /// Decides whether ToString shifts the held value into local time before formatting. Only
        /// the (DateTime, bool) constructor can turn it off.
        /// </summary>
        private readonly bool _outputAsLocalTime;

        public DateTimeDescriptor()
        {
            _value = null;
            _outputAsLocalTime = true;
        }

        public DateTimeDescriptor(DateTime? value)
        {
            // A null argument is stored as Constants.MinDateTimeLocal rather than null, so this
            // descriptor keeps a value of its own instead of reading Parent. GetValue reports that
            // value as empty text when IsMinValue holds for it.
            _value = new DateTime?((!value.HasValue ? Constants.Constants.MinDateTimeLocal : value.Value));
            _outputAsLocalTime = true;
        }

        public DateTimeDescriptor(DateTime value, bool outputAsLocalTime = true)
        {
            _value = new DateTime?(value);
            _outputAsLocalTime = outputAsLocalTime;
        }

        public override IDescriptor Parent { get; set; }
        
        #region Basic (numeric and text) Properties

        /// <summary>
        /// Callback behind the numeric members built in TryGetMember. It receives the member name
        /// in its original casing and matches it in lower case. An unset date yields -1 instead of
        /// throwing. For the "ago" members the difference from DateTime.Now is floored: a date 36
        /// hours back gives DaysAgo 1 (1.5 floored), and a date 12 hours ahead gives -1 (-0.5
        /// floored). A name outside the list throws a QueryException.
        /// </summary>
        protected object GetDateTimeNumericPropertyFunc(IDescriptor parent, string propertyName)
        {
            var objDate = GetParentValueAsDateTime(parent, "property " + propertyName);

            if (!objDate.HasBeenSet())
            {
                return -1;
            }

            switch (propertyName.ToLower())
            {
                case "day": 
                    return objDate.Day;
                case "month":
                    return objDate.Month;
                case "year":
                    return objDate.Year;
                case "hour":
                    return objDate.Hour;
                case "minute":
                    return objDate.Minute;
                case "second":
                    return objDate.Second;
                case "millisecond":
                    return objDate.Millisecond;
                case "daysago":
                    //NOTE: Compare objDate to DateTime.Now in the local time zone
                    var difference = DateTime.Now.Subtract(objDate.ToLocalTime());
                    return (int) Math.Floor(difference.TotalDays);
                case "hoursago":
                    //NOTE: Compare objDate to DateTime.Now in the local time zone
                    var differenceH = DateTime.Now.Subtract(objDate.ToLocalTime());
                    return (int) Math.Floor(differenceH.TotalHours);
                case "minutesago":
                    //NOTE: Compare objDate to DateTime.Now in the local time zone
                    var differenceM = DateTime.Now.Subtract(objDate.ToLocalTime());
                    return (int) Math.Floor(differenceM.TotalMinutes);
                case "secondsago":
                    //NOTE: Compare objDate to DateTime.Now in the local time zone
                    var differenceS = DateTime.Now.Subtract(objDate.ToLocalTime());
                    return (int) Math.Floor(differenceS.TotalSeconds);
            }

            throw new QueryException("Property '" + propertyName + "' not recognised on '" + parent.FullPath + "'");
        }

        /// <summary>
        /// Callback for DayOfWeek. It returns the DayOfWeek enum value itself, not a string, or
        /// empty text when the date is unset.
        /// </summary>
        protected object GetDateTimeTextPropertyFunc(IDescriptor parent, string propertyName)
        {
            var objDate = GetParentValueAsDateTime(parent, "property " + propertyName);

            if (!objDate.HasBeenSet())
            {
                return string.Empty;
            }

            if (propertyName.ToLower() == "dayofweek")
            {
                return objDate.DayOfWeek;
            }

            throw new QueryException("Property '" + propertyName + "' not recognised on '" + parent.FullPath + "'");
        }

        /// <summary>
        /// Takes the already lower-cased member name. An unknown name gives empty text rather than
        /// an error.
        /// </summary>
        private string GetDescription(string lcMemberName)
        {
            switch (lcMemberName)
            {
                case "day":
                case "month":
                case "year":
                case "hour":
                case "minute":
                case "second":
                case "millisecond":
                    return "The " + lcMemberName + " component of the date/time";
                case "daysago":
                    return "The number of days which have passed since the date/time";
                case "hoursago":
                    return "The number of hours which have passed since the date/time";
                case "minutesago":
                    return "The number of minutes which have passed since the date/time";
                case "secondsago":
                    return "The number of seconds which have passed since the date/time";
                case "dayofweek":
                    return "The name of the day of week of the date/time";
                default:
                    return string.Empty;
            }
        }

        #endregion


        /// <summary>
        /// Builds a fresh descriptor on every call, with this as its parent. Matching is
        /// case-insensitive through the lower-cased copy, while the callbacks capture the original
        /// name. A null name matches no case and returns false. The UTC and Local functions return
        /// a DateTimeDescriptor that has no value of its own.
        /// </summary>
        public override bool TryGetMember(string name, out IDescriptor descriptor)
        {
            descriptor = null;

            var lcMemberName = name?.ToLower();
            switch (lcMemberName)
            {
                case "day":
                case "month":
                case "year":
                case "hour":
                case "minute":
                case "second":
                case "millisecond":
                case "daysago":
                case "hoursago":
                case "minutesago":
                case "secondsago":
                    // Each numeric member is typed as NumericDescriptor. Its value is only
                    // computed when the callback runs against its parent.
                    descriptor = new PropertyValueDescriptor(this, new NumericDescriptor(), parent => GetDateTimeNumericPropertyFunc(parent, name), GetDescription(lcMemberName));
                    return true;

                case "dayofweek":
                    descriptor = new PropertyValueDescriptor(this, new TextDescriptor(), parent => GetDateTimeTextPropertyFunc(parent, name), GetDescription(lcMemberName));
                    return true;
                
                case "utc":
                    descriptor = new FunctionDescriptor(this, new DateTimeDescriptor(), ToUTCFunc, null,
                        "Converts the value of the current date-time value to UTC");
                    return true;
                case "local":
                    descriptor = new FunctionDescriptor(this, new DateTimeDescriptor(), ToLocalFunc, null,
                        "Converts the value of the current date-time value to the local server time");
                    return true;
                case "format":
                    // Format declares a single formatString parameter, while FormatFunc itself
                    // accepts zero parameters and rejects more than one.
                    var paramDefinitions = new[]
                    {
                        new ParameterDefinition("formatString", typeof(string), true)
                    };
                    descriptor = new FunctionDescriptor(this, new TextDescriptor(), FormatFunc, paramDefinitions,
                        "Converts the value of the current date-time value to its equivalent string representation using the specified format");
                    return true;
                case "toshorttimestring":
                    descriptor = new FunctionDescriptor(this, new TextDescriptor(), ToShortTimeStringFunc, null,
                        "Converts the value of the current date-time value to its equivalent short time string representation");
                    return true;
                case "tolongtimestring":
                    descriptor = new FunctionDescriptor(this, new TextDescriptor(), ToLongTimeStringFunc, null,
                        "Converts the value of the current date-time value to its equivalent long time string representation");
                    return true;
                case "toshortdatestring":
                    descriptor = new FunctionDescriptor(this, new TextDescriptor(), ToShortDateStringFunc, null,
                        "Converts the value of the current date-time value to its equivalent short date string representation");
                    return true;
                case "tolongdatestring":
                    descriptor = new FunctionDescriptor(this, new TextDescriptor(), ToLongDateStringFunc, null,
                        "Converts the value of the current date-time value to its equivalent long date string representation");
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
        /// Order matters. The parent is read first, so a missing parent throws. Then the parameter
        /// count is checked, and an unset date returns empty text before any formatting. With no
        /// parameter the default DateTime.ToString is used; otherwise the parameter is a .NET
        /// format string, and a FormatException from an invalid one is rethrown as a QueryException
        /// naming the format.
        /// </summary>
        protected object FormatFunc(IDescriptor parent, string[] parameters)
        {
            DateTime objDate = GetParentValueAsDateTime(parent, "function Format");

            if (parameters.Length > 1)
            {
                throw new QueryException("Too many parameters provided for Format function on '" + parent.FullPath + "'");
            }

            if (!objDate.HasBeenSet())
            {
                return string.Empty;
            }

            if (parameters.Length < 1)
            {
                return objDate.ToString();
            }

            try
            {
                return objDate.ToString(parameters[0]);
            }
            catch (FormatException)
            {
                throw new QueryException("Invalid format '" + parameters[0] + "' provided for Format function on '" + parent.FullPath + "'");
            }
        }

        /// <summary>
        /// Like the other To...String functions, this takes no parameters, returns empty text for
        /// an unset date and otherwise uses the matching DateTime method under the current culture.
        /// </summary>
        protected object ToLongDateStringFunc(IDescriptor parent, string[] parameters)
        {
            DateTime objDate = GetParentValueAsDateTime(parent, "function ToLongDateString");

            if (parameters.Length > 0)
            {
                throw new QueryException("Too many parameters provided for ToLongDateString function on '" + parent.FullPath + "'");
            }

            if (!objDate.HasBeenSet())
            {
                return string.Empty;
            }

            return objDate.ToLongDateString();
        }

        protected object ToShortDateStringFunc(IDescriptor parent, string[] parameters)
        {
            DateTime objDate = GetParentValueAsDateTime(parent, "function ToShortDateString");

            if (parameters.Length > 0)
            {
                throw new QueryException("Too many parameters provided for ToShortDateString function on '" + parent.FullPath + "'");
            }

            if (!objDate.HasBeenSet())
            {
                return string.Empty;
            }

            return objDate.ToShortDateString();
        }

        protected object ToLongTimeStringFunc(IDescriptor parent, string[] parameters)
        {
            DateTime objDate = GetParentValueAsDateTime(parent, "function ToLongTimeString");

            if (parameters.Length > 0)
            {
                throw new QueryException("Too many parameters provided for ToLongTimeString function on '" + parent.FullPath + "'");
            }

            if (!objDate.HasBeenSet())
            {
                return string.Empty;
            }

            return objDate.ToLongTimeString();
        }

        protected object ToShortTimeStringFunc(IDescriptor parent, string[] parameters)
        {
            DateTime objDate = GetParentValueAsDateTime(parent, "function ToShortTimeString");

            if (parameters.Length > 0)
            {
                throw new QueryException("Too many parameters provided for ToShortTimeString function on '" + parent.FullPath + "'");
            }

            if (!objDate.HasBeenSet())
            {
                return string.Empty;
            }

            return objDate.ToShortTimeString();
        }

        /// <summary>
        /// Unlike the text functions, Local and UTC do not check for an unset date and return the
        /// converted DateTime directly.
        /// </summary>
        protected object ToLocalFunc(IDescriptor parent, string[] parameters)
        {
            DateTime objDate = GetParentValueAsDateTime(parent, "function Local");
            if (parameters.Length > 0)
            {
                throw new QueryException("Too many parameters provided for Local function on '" + parent.FullPath + "'");
            }

            // GetParentValueAsDateTime marks Unspecified values as Local, so ToLocalTime only
            // changes a Utc value.
            return objDate.ToLocalTime();
        }

        protected object ToUTCFunc(IDescriptor parent, string[] parameters)
        {
            DateTime objDate = GetParentValueAsDateTime(parent, "function UTC");
            if (parameters.Length > 0)
            {
                throw new QueryException("Too many parameters provided for UTC function on '" + parent.FullPath + "'");
            }

            // ToUniversalTime converts a Local value to UTC and leaves a Utc one unchanged.
            return objDate.ToUniversalTime();
        }

        //NOTE: minvalue is returned if we have no date (don't throw)
        private DateTime GetParentValueAsDateTime(IDescriptor parent, string objectName)
        {
            // A missing parent throws, while a parent that is not a DateTimeDescriptor yields
            // Constants.MinDateTimeLocal.
            if (parent == null)
            {
                throw new QueryException("Parent is missing for " + objectName);
            }

            var dateTimeDescriptor = parent as DateTimeDescriptor;
            if (dateTimeDescriptor == null)
            {
                return Constants.Constants.MinDateTimeLocal;
            }

            // The parent's object may be a DateTime, empty text (GetValue gives that for a minimum
            // date) or another value. Only null throws here.
            var obj = dateTimeDescriptor.GetObject();

            if (obj == null)
            {
                throw new QueryException("Parent '" + parent.FullPath + "' has no value for " + objectName);
            }

            var cvtobj = obj as DateTime?;
            if (cvtobj != null)
            {
                // An Unspecified kind is marked Local without moving the clock time. Otherwise
                // ToLocalTime would treat it as UTC and shift it by the zone offset in the ago
                // members and the Local function.
                if(cvtobj.Value.Kind == DateTimeKind.Unspecified)
                {
                    return DateTime.SpecifyKind(cvtobj.Value, DateTimeKind.Local);
                }

                return cvtobj.Value;
            }

            // Empty text, which GetValue returns for a minimum date, maps back to
            // Constants.MinDateTimeLocal instead of failing to parse.
            if (string.IsNullOrEmpty(obj.ToString()))
            {
                return Constants.Constants.MinDateTimeLocal;
            }

            DateTime dt;
            // Any other value is parsed from its text. Text that no attempt in TryParseValue
            // accepts throws.
            if (!TryParseValue(obj.ToString(), out dt))
            {
                throw new QueryException("Parent does not evaluate to the correct type (datetime) for " + objectName);
            }

            return dt;
        }
        
        /// <summary>
        /// A held value that IsMinValue reports comes back as empty text, so an empty date renders
        /// blank. With no held value, the parent's object is used, or null when there is no parent.
        /// </summary>
        public override object GetValue()
        {
            if (_value.HasValue)
            {
                if (DateTimeExtensions.IsMinValue(_value.Value))
                {
                    return string.Empty;
                }

                return _value.Value;
            }

            return Parent?.GetObject();
        }

        public override IEnumerable<string> GetMemberNames()
        {
            return new List<string>
            {
                "Day", "DayOfWeek", "Month", "Year", "Hour", "Minute", "Second", "Millisecond", "UTC", "Local", "Format", "ToShortDateString",
                "ToLongDateString", "ToShortTimeString", "ToLongTimeString", "DaysAgo", "HoursAgo", "MinutesAgo", "SecondsAgo"
            };
        }

        /// <summary>
        /// Null or whitespace returns false and leaves result at Constants.MinDateTimeLocal.
        /// Attempts run in order and the first success wins: first the exact pattern with a
        /// trailing Z under the current culture, then the same pattern under the invariant culture,
        /// then free-form parsing under each culture. Every successful result goes through
        /// ToLocalTime, so callers get local time.
        /// </summary>
        public static bool TryParseValue(string value, out DateTime result)
        {
            result = Constants.Constants.MinDateTimeLocal;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            var trimValue = value.Trim();
            // A read-only culture looked up by the current culture's name, used by the first and
            // third attempts.
            var culture = CultureInfo.GetCultureInfo(CultureInfo.CurrentCulture.Name);

            //NOTE: First check to see if it's a round-trip universal date
            if (DateTime.TryParseExact(trimValue, "yyyy-MM-dd'T'HH:mm:ss'Z'", culture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime tryParseResult))
            {
                // AdjustToUniversal yields a Utc value, so ToLocalTime shifts it by the local
                // offset.
                result = tryParseResult.ToLocalTime();
                return true;
            }

            if (DateTime.TryParseExact(trimValue, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime tryInvariantExactParseResult))
            {
                result = tryInvariantExactParseResult.ToLocalTime();
                return true;
            }

            //NOTE: Try parsing a date in our current culture
            if (DateTime.TryParse(trimValue, culture, DateTimeStyles.AssumeLocal, out DateTime tryCultureParseResult))
            {
                // AssumeLocal treats text without zone information as local time, so ToLocalTime
                // changes nothing for it. Text carrying an offset is already converted to local by
                // the parse.
                result = tryCultureParseResult.ToLocalTime();
                return true;
            }

            //NOTE: If still haven't found anything, then try it in an invariant culture
            if (DateTime.TryParse(trimValue, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime tryInvariantParseResult))
            {
                result = tryInvariantParseResult.ToLocalTime();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Whitespace or unparsable text gives false and a null descriptor. Parsed text becomes a
        /// new descriptor holding the local result, set to print as local time.
        /// </summary>
        public override bool TryCoerce(string value, out IDescriptor descriptor)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                descriptor = null;
                return false;
            }

            if (TryParseValue(value, out DateTime dt))
            {
                descriptor = new DateTimeDescriptor(dt, true);
                return true;
            }

            descriptor = null;
            return false;
        }

        public override string ToString()
        {
            // An unset value prints as empty text. Otherwise the general "G" pattern of the
            // current culture is used.
            if (!_value.HasBeenSet())
            {
                return string.Empty;
            }
            var culture = CultureInfo.GetCultureInfo(CultureInfo.CurrentCulture.Name);
            // ToLocalTime treats an Unspecified value as UTC, so a value of that kind given to the
            // (DateTime, bool) constructor is shifted here unless local output was turned off.
            var outputDate = _outputAsLocalTime ? _value.Value.ToLocalTime() : _value.Value;
            return outputDate.ToString("G", culture);
        }

        /// <summary>
        /// Only another DateTimeDescriptor whose GetValue is a DateTime counts. Any other
        /// descriptor, or one whose value is text or null, fails with DateTime.MinValue.
        /// </summary>
        private bool TryGetValue(IDescriptor descriptor, out DateTime value)
        {
            var dt = descriptor as DateTimeDescriptor;
            if (dt != null && dt.GetValue() is DateTime otherValue)
            {
                // Only a held date value is used; a minimum date reads as empty text and is not
                // compared.
                value = otherValue;
                return true;
            }


            value = DateTime.MinValue;
            return false;
        }

        /// <summary>
        /// Reads this side through its text: GetValue is turned into a string and parsed by
        /// TryParseValue. A held DateTime therefore comes back in local time, and empty text (a
        /// minimum date) fails.
        /// </summary>
        private bool TryGetValue(out DateTime value)
        {
            value = DateTime.MinValue;

            var objValue = GetValue();
            return objValue != null && TryParseValue(objValue.ToString(), out value);
        }

        /// <summary>
        /// Each comparison returns false when this side has no parsable value or the other side is
        /// not a DateTimeDescriptor holding a date. So EqualTo, GreaterThan and LessThan all fail
        /// for an empty date. The other value first passes through GetComparableDateTime.
        /// </summary>
        public override bool EqualTo(IDescriptor other)
        {
            if (!TryGetValue(out DateTime thisVal))
            {
                return false;
            }

            return TryGetValue(other, out DateTime otherVal) && thisVal == GetComparableDateTime(otherVal);
        }

        public override bool GreaterThan(IDescriptor other)
        {
            if (!TryGetValue(out DateTime thisVal))
            {
                return false;
            }

            return TryGetValue(other, out DateTime otherVal) && thisVal > GetComparableDateTime(otherVal);
        }

        public override bool LessThan(IDescriptor other)
        {
            if (!TryGetValue(out DateTime thisVal))
            {
                return false;
            }

            return TryGetValue(other, out DateTime otherVal) && thisVal < GetComparableDateTime(otherVal);
        }

        //These are the hoops we have to jump through to maintain support for "legacy" queries (e.g. Key = DueTime)
        private DateTime GetComparableDateTime(DateTime other)
        {
            // Fills in whichever part the other value lacks from this value. Example: this is
            // 14:30 on some day and the other is midnight on the same day. The other becomes 14:30
            // that day, so EqualTo holds and the check is effectively by date. When this value
            // can't be read, the other is returned unchanged.
            if (!TryGetValue(out DateTime thisDateTime))
            {
                return other;
            }

            // A date part reported as minimum means the other value is time-only. This value's
            // date is combined with the other's time and kind.
            if (DateTimeExtensions.IsMinValue(other.Date))
            {
                //attempt to stitch a time in the right time zone
                return new DateTime(thisDateTime.Year, thisDateTime.Month, thisDateTime.Day, other.Hour, other.Minute, other.Second, other.Millisecond, other.Kind);
            }

            // A zero time of day is taken as date-only, so an other value at exactly midnight
            // always borrows this value's time.
            if (other.TimeOfDay == TimeSpan.Zero)
            {
                return new DateTime(other.Year, other.Month, other.Day, thisDateTime.Hour, thisDateTime.Minute, thisDateTime.Second, thisDateTime.Millisecond, other.Kind);
            }

            return other;
        }
    }
}
