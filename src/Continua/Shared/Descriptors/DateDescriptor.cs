/*
 * Wraps a calendar date, with the time dropped, as a descriptor that queries can compare, format
 * and read parts from. TryGetMember returns members such as Day or DaysAgo as
 * PropertyValueDescriptor objects and Format or ToShortDateString as FunctionDescriptor objects.
 * Both call back into this class with the descriptor as parent, and GetParentValueAsDate turns
 * that parent's object into a DateTime. The minimum local date stands for an empty date: GetValue
 * reports it as an empty string, and the helpers return -1 or an empty string when HasBeenSet is
 * false. TryParseValue is the shared text parser used by coercion and by parents holding text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;

namespace Continua.Shared.Descriptors
{
    public class DateDescriptor : ObjectDescriptor
    {
        #region Constructors
        /// <summary>
        /// Form with no value: GetValue defers to Parent, and EqualTo, GreaterThan and LessThan
        /// return false because they check only _value.
        /// </summary>
        public DateDescriptor()
        {
            _value = null;
        }

        /// <summary>
        /// A null input is stored as the minimum local date, so it reads as the empty date rather
        /// than as no value.
        /// </summary>
        public DateDescriptor(DateTime? value)
        {
            _value = new DateTime?((!value.HasValue ? Constants.Constants.MinDateTimeLocal : value.Value).Date);
        }

        /// <summary>
        /// Only the date part is kept; e.g. 15:30 on a day is stored as midnight of that day.
        /// </summary>
        public DateDescriptor(DateTime value)
        {
            _value = new DateTime?(value.Date);
        }
        #endregion
        #region Overrides of DynamicDescriptor

        public override IDescriptor Parent { get; set; }
        #endregion
        #region Private Fields

        private readonly DateTime? _value;

        #endregion
        #region Properties

        /// <summary>
        /// Recomputes from the parent on each read, and returns -1 instead of throwing when the
        /// date has not been set.
        /// </summary>
        protected object GetDateNumericPropertyFunc(IDescriptor parent, string propertyName)
        {
            var parentValue = GetParentValueAsDate(parent, "property " + propertyName);
            if (!parentValue.HasBeenSet())
                return -1;
            
            switch (propertyName.ToLower())
            {
                case "day":
                    return parentValue.Day;
                case "month":
                    return parentValue.Month;
                case "year":
                    return parentValue.Year;
                case "daysago":
                    // Whole days elapsed, rounded down: a midnight date read at noon three days
                    // later gives 3.5 days, so 3. A future date gives a negative number.
                    return (int)Math.Floor(DateTime.Now.Subtract(parentValue.ToLocalTime()).TotalDays);
            }

            // Only day, month, year and daysago are handled; any other name throws with the
            // parent's path.
            throw new QueryException("Property '" + propertyName + "' not recognised on '" + parent.FullPath + "'");
        }

        protected object GetDateTextPropertyFunc(IDescriptor parent, string propertyName)
        {
            var parentValue = GetParentValueAsDate(parent, "property " + propertyName);
            if (!parentValue.HasBeenSet())
                return string.Empty;

            if (propertyName.ToLower() == "dayofweek")
            {
                // Returns the DayOfWeek value, e.g. DayOfWeek.Monday, rather than a string.
                return parentValue.DayOfWeek;
            }

            throw new QueryException("Property '" + propertyName + "' not recognised on '" + parent.FullPath + "'");
        }

        /// <summary>
        /// A parent that is not a DateDescriptor gives the minimum local date instead of an error,
        /// while a missing parent or one with no value throws.
        /// </summary>
        private DateTime GetParentValueAsDate(IDescriptor parent, string objectName)
        {
            if (parent == null)
                throw new QueryException("Parent is missing for " + objectName);
            
            if (!(parent is DateDescriptor parentDate))
                return Constants.Constants.MinDateTimeLocal.Date;
            
            var parentValue = parentDate.GetObject();
            if (parentValue == null)
                throw new QueryException("Parent '" + parent.FullPath + "' has no value for " + objectName);

            switch (parentValue)
            {
                case DateTime parsedDate:
                    // A DateTime of unspecified kind is marked local and returned with its time
                    // part as is; other kinds are cut to their date.
                    if (parsedDate.Kind == DateTimeKind.Unspecified)
                        return DateTime.SpecifyKind(parsedDate, DateTimeKind.Local);
                    return parsedDate.Date;
                default:
                    {
                        // The empty string that GetValue uses for the minimum date maps back to it
                        // here; any other text must parse through TryParseValue.
                        if (string.IsNullOrEmpty(parentValue.ToString()))
                            return Constants.Constants.MinDateTimeLocal.Date;

                        if (!TryParseValue(parentValue.ToString(), out var parsedDate))
                            throw new QueryException("Parent does not evaluate to the correct type (date) for " +
                                                     objectName);

                        return parsedDate.Date;
                    }
            }
        }
        

        /// <summary>
        /// Expects the lower-case member name; unknown names give an empty description.
        /// </summary>
        private string GetDescription(string lcMemberName)
        {
            switch (lcMemberName)
            {
                case "day":
                case "month":
                case "year":
                    return "The " + lcMemberName + " component of the date";
                case "daysago":
                    return "The number of days which have passed since the date";
                case "dayofweek":
                    return "The name of the day of week of the date";
                    
            }

            return string.Empty;
        }
        #endregion

        #region Overrides of ObjectDescriptor

        public override bool TryGetMember(string name, out IDescriptor descriptor)
        {
            descriptor = null;
            var lcMemberName = name?.ToLower();
            // Names are matched in lower case; a null name matches nothing and returns false.
            switch (lcMemberName)
            {
                case "day":
                case "month":
                case "year":
                case "daysago":
                {
                    // The lambda passes the caller's original name, and the helper lowercases it
                    // again, so any letter case works.
                    descriptor = new PropertyValueDescriptor(this, new NumericDescriptor(),
                        parent =>
                        {
                            return GetDateNumericPropertyFunc(parent, name);
                        }, GetDescription(lcMemberName));
                    return true;
                }
                case "dayofweek":
                    {
                        descriptor = new PropertyValueDescriptor(this, new TextDescriptor(), 
                            parent => GetDateTextPropertyFunc(parent, name), GetDescription(lcMemberName));
                        return true;
                    }
                case "format":
                {
                    var paramDefs = new[] { new ParameterDefinition("formatString", typeof(string), true) };
                    var funcDescriptor = new FunctionDescriptor(this, new TextDescriptor(), FormatFunc, paramDefs, "Converts the value of the current date value to its equivalent string representation using the specified format");
                    descriptor = funcDescriptor;
                    return true;
                }
                case "toshortdatestring":
                {
                    
                    var funcDescriptor = new FunctionDescriptor(this, new TextDescriptor(), ToShortDateStringFunc, new ParameterDefinition[] { }, "Converts the value of the current date value to its equivalent short date string representation");
                    descriptor = funcDescriptor;
                    return true;
                }
                case "tolongdatestring":
                {
                    
                    var funcDescriptor = new FunctionDescriptor(this, new TextDescriptor(), ToLongDateStringFunc, new ParameterDefinition[] { }, "Converts the value of the current date value to its equivalent long date string representation");
                    descriptor = funcDescriptor;
                    return true;
                }
            }
           
            return false;
        }

        public override bool HasMembers()
        {
            return true;
        }

        public override bool IsValueType() { return true; }

        #endregion

        #region Functions

        /// <summary>
        /// The count check comes before the unset check, so two parameters throw even for an empty
        /// date. With no parameter the default DateTime text is returned, and e.g. "yyyy" gives
        /// only the four-digit year.
        /// </summary>
        protected object FormatFunc(IDescriptor parent, string[] parameters)
        {
            var parentValue = GetParentValueAsDate(parent, "function Format");

            if (parameters.Length > 1)
                throw new QueryException("Too many parameters provided for Format function on '" + parent.FullPath + "'");
            if (!parentValue.HasBeenSet())
                return string.Empty;
            if (parameters.Length < 1)
                return parentValue.ToString();
            try
            {
                return parentValue.ToString(parameters[0]);
            }
            catch (FormatException)
            {
                // DateTime.ToString raises FormatException for a bad pattern, and it is turned
                // into a QueryException naming the format.
                throw new QueryException("Invalid format '" + parameters[0] + "' provided for Format function on '" + parent.FullPath + "'");
            }
        }

        protected object ToLongDateStringFunc(IDescriptor parent, string[] parameters)
        {
            
            var parentValue = GetParentValueAsDate(parent, "function ToLongDateString");

            if (parameters.Length != 0)
                throw new QueryException("Too many parameters provided for ToLongDateString function on '" + parent.FullPath + "'");
            if (!parentValue.HasBeenSet())
                return string.Empty;
            return parentValue.ToLongDateString();
        }

        protected object ToShortDateStringFunc(IDescriptor parent, string[] parameters)
        {
            
            var parentValue = GetParentValueAsDate(parent, "function ToShortDateString");

            if (parameters.Length != 0)
                throw new QueryException("Too many parameters provided for ToShortDateString function on '" + parent.FullPath + "'");
            if (!parentValue.HasBeenSet())
                return string.Empty;
            return parentValue.ToShortDateString();
        }
        #endregion
        #region Overrides of DynamicDescriptor

        public override object GetValue()
        {
            if (_value != null)
            {
                // The minimum date is reported as an empty string, so an empty date prints as
                // nothing; other dates come back as DateTime values.
                return _value.Value.IsMinValue() ? (object)string.Empty : _value.Value.Date;
            }

            return Parent?.GetObject();
        }

        public override IEnumerable<string> GetMemberNames()
        {
            return new[] { "Day", "DayOfWeek", "DaysAgo", "Month", "Year", "Format", "ToShortDateString", "ToLongDateString" };
        }

        #endregion

        #region Overrides of ValueDescriptor

        /// <summary>
        /// Text that parses becomes a DateTimeDescriptor rather than a DateDescriptor, built with
        /// the same true flag that AgentDescriptor uses for its local Now.
        /// </summary>
        public override bool TryCoerce(string value, out IDescriptor descriptor)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                descriptor = default;
                return false;
            }

            if (TryParseValue(value, out var date))
            {
                descriptor = new DateTimeDescriptor(date, true);
                return true;
            }

            descriptor = default;
            return false;
        }

        /// <summary>
        /// Tries four ways in order and takes the first success: exact yyyy-MM-dd in the current
        /// culture, the same in the invariant culture, then a general parse in each. On failure
        /// result stays the minimum local date.
        /// </summary>
        public static bool TryParseValue(string value, out DateTime result)
        {
            result = Constants.Constants.MinDateTimeLocal;
            if (string.IsNullOrWhiteSpace(value))
                return false;

            var text = value.Trim();
            // GetCultureInfo returns the cached read-only culture for the current culture's name.
            var cultureInfo = CultureInfo.GetCultureInfo(CultureInfo.CurrentCulture.Name);

            if (DateTime.TryParseExact(text, "yyyy-MM-dd", cultureInfo, DateTimeStyles.AssumeLocal, out var parsedValue))
            {
                result = parsedValue.ToLocalTime();
                return true;
            }

            if (DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out parsedValue))
            {
                result = parsedValue.ToLocalTime();
                return true;
            }
            
            if (DateTime.TryParse(text, cultureInfo, DateTimeStyles.AssumeLocal, out parsedValue))
            {
                result = parsedValue.ToLocalTime();
                return true;
            }

            if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out parsedValue))
            {
                result = parsedValue.ToLocalTime();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Prints the stored date with the short date pattern "d" of the current culture, or an
        /// empty string when _value fails HasBeenSet; an instance with no value does not consult
        /// Parent here.
        /// </summary>
        public override string ToString()
        {
            if (!_value.HasBeenSet())
                return string.Empty;

            var dt = _value.Value.Date;
            var cultureInfo = CultureInfo.GetCultureInfo(CultureInfo.CurrentCulture.Name);
            return dt.ToString("d", cultureInfo);

        }

        /// <summary>
        /// Turns the other side into a DateTime: a DateTimeDescriptor holding a DateTime gives its
        /// date part, and any other type is not comparable, which makes the comparison false.
        /// </summary>
        private bool TryGetValue(IDescriptor descriptor, out DateTime value)
        {
            switch (descriptor)
            {
                case DateDescriptor dateDescriptor:
                    // A DateDescriptor holding the minimum date returns an empty string, which
                    // maps to the empty date; one with no date value is not comparable.
                    var dateObject = dateDescriptor.GetValue();
                    if (dateObject is DateTime dateObjectValue)
                    {
                        value = dateObjectValue;
                        return true;
                    }
                    value = Constants.Constants.MinDateTimeLocal.Date;
                    return dateObject is string dateText && dateText.Length == 0;
                case DateTimeDescriptor dateTimeDescriptor when dateTimeDescriptor.GetValue() is DateTime tempValue:
                    value = tempValue.Date;
                    return true;
                default:
                    value = default;
                    return false;
            }
        }

        public override bool EqualTo(IDescriptor other)
        {
            // With no value of its own this never equals anything, even when Parent has one.
            if (!_value.HasValue)
                return false;
       
            if (TryGetValue(other, out var dateValue))
            {
              
                // Only calendar days are compared, so a DateTimeDescriptor at 15:30 equals a
                // DateDescriptor for the same day.
                return _value.Value.Date == GetComparableDate(dateValue);
            };
            return false;
        }

        public override bool GreaterThan(IDescriptor other)
        {
            if (!_value.HasValue)
                return false;

            // Later days are greater; the empty date sits at the minimum, so any real date is
            // greater than it.
            if (TryGetValue(other, out var dateValue))
                return _value.Value.Date > GetComparableDate(dateValue);
            return false;
        }

        public override bool LessThan(IDescriptor other)
        {
            if (!_value.HasValue)
                return false;

            if (TryGetValue(other, out var dateValue))
                return _value.Value.Date < GetComparableDate(dateValue);
            return false;
        }

        /// <summary>
        /// Maps any date for which IsMinValue holds onto the minimum local date, so both forms of
        /// the empty date compare equal.
        /// </summary>
        private DateTime GetComparableDate(DateTime other)
        {
            return other.Date.IsMinValue() ? Constants.Constants.MinDateTimeLocal.Date : other.Date;
        }
        #endregion
    }
}
