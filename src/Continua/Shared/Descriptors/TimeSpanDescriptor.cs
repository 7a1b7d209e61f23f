/*
 * Exposes a duration to scripts as numeric members, text members and a Format function.
 * TryGetMember builds a PropertyValueDescriptor or FunctionDescriptor around one of the protected
 * funcs. Each func takes a parent descriptor and reads it back through GetParentValueAsTimeSpan,
 * which accepts a TimeSpan or text that TimeSpan.TryParse accepts. A value held in _value comes
 * first, and Parent is used only when there is none. ToString goes through the member named in
 * _defaultMember. The comparisons go through TryGetValue, so only a TimeSpanDescriptor whose
 * GetValue yields a TimeSpan takes part.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;

namespace Continua.Shared.Descriptors
{
    /// <summary>
    /// Script wrapper around a duration. When it has no value of its own, it reads the value from
    /// Parent.
    /// </summary>
    public class TimeSpanDescriptor : ObjectDescriptor
    {
        /// <summary>
        /// Null means this descriptor has no value of its own, and GetValue then falls back to
        /// Parent. Only the parameterised constructor sets it.
        /// </summary>
        protected readonly TimeSpan? _value;
        /// <summary>
        /// Names the member that ToString renders. It stays null with the parameterless
        /// constructor, but ToString returns early there because _value is also null.
        /// </summary>
        protected readonly string _defaultMember;
        public override IDescriptor Parent { get; set; }

        /// <summary>
        /// The "Text" default makes ToString give the long humanized summary.
        /// </summary>
        public TimeSpanDescriptor(TimeSpan value, string defaultMember = "Text")
        {
            _value = value;
            _defaultMember = defaultMember;
        }

        public TimeSpanDescriptor()
        {
        }

        public override object GetValue()
        {
            if (_value != null)
            {
                return _value.Value;
            }

            // Whatever Parent holds is returned as is, so it may be a string rather than a
            // TimeSpan. A null Parent gives null.
            return Parent?.GetObject();
        }

        /// <summary>
        /// The component members are the parts left after larger units are taken out, for example
        /// Minutes is 30 for 1:30:00. The Total members return the whole span as a decimal, for
        /// example TotalMinutes is 90.
        /// </summary>
        protected object GetTimeSpanNumericPropertyFunc(IDescriptor parent, string propertyName)
        {
            // The objectName argument is used only in error messages.
            var parentVal = GetParentValueAsTimeSpan(parent, $"Property {propertyName}");
            
            // The name must already be lower case. TryGetMember passes lcName, and other names
            // throw.
            switch (propertyName)
            {
                // Component example: for 1.02:03:04.005, Days is 1, Hours 2, Minutes 3, Seconds 4
                // and Milliseconds 5. For a negative span, each component is negative.
                case "milliseconds":
                    return parentVal.Milliseconds;

                case "seconds":
                    return parentVal.Seconds;

                case "minutes":
                    return parentVal.Minutes;

                case "hours":
                    return parentVal.Hours;

                case "days":
                    return parentVal.Days;

                case "totalmilliseconds":
                    // The Total values are doubles converted to decimal, so 1:30:00 gives
                    // TotalHours 1.5. Convert.ToDecimal keeps at most 15 significant digits of the
                    // double.
                    return Convert.ToDecimal(parentVal.TotalMilliseconds);

                case "totalseconds":
                    return Convert.ToDecimal(parentVal.TotalSeconds);

                case "totalminutes":
                    return Convert.ToDecimal(parentVal.TotalMinutes);

                case "totalhours":
                    return Convert.ToDecimal(parentVal.TotalHours);
                case "totaldays":
                    return Convert.ToDecimal(parentVal.TotalDays);

                // This is reached only when a caller passes a name outside the list, because
                // TryGetMember already filters names.
                default:
                    throw new QueryException($"Property '{propertyName}' not recognised on '{parent.FullPath}'");
            }
        }

        /// <summary>
        /// Like the numeric func, this expects a lower-case name and maps each text member to a
        /// TimeFormat for ToHumanizedSummary.
        /// </summary>
        protected object GetTimeSpanTextPropertyFunc(IDescriptor parent, string propertyName)
        {
            var parentVal = GetParentValueAsTimeSpan(parent, $"Property {propertyName}");
            switch (propertyName)
            {
                // "longtext" and "text" give identical output.
                case "longtext":
                case "text":
                    // Only this case guards against a null summary; the abbreviated forms pass on
                    // what ToHumanizedSummary returns.
                    return parentVal.ToHumanizedSummary() ?? string.Empty;

                case "fullabbreviatedtext":
                    return parentVal.ToHumanizedSummary(TimeFormat.FullTimeAbbreviated);

                case "shortabbreviatedtext":
                    return parentVal.ToHumanizedSummary(TimeFormat.ShortAbbreviated);

                case "shorttext":
                    return parentVal.ToHumanizedSummary(TimeFormat.ShortColon);

                case "shorttextpadded":
                    return parentVal.ToHumanizedSummary(TimeFormat.ShortColonPadded);

                default:
                    throw new QueryException($"Property '{propertyName}' not recognised on '{parent.FullPath}'");
            }
        }

        /// <summary>
        /// Unknown names give an empty description. TryGetMember calls this only with names it has
        /// already matched.
        /// </summary>
        private string GetDescription(string lcMemberName)
        {
            switch (lcMemberName)
            {
                case "milliseconds":
                case "seconds":
                case "minutes":
                case "hours":
                case "days":
                    return $"The {lcMemberName} component of the timespan";

                case "totalmilliseconds":
                    return $"The total value of the timespan expressed as whole and fractional milliseconds";

                case "totalseconds":
                    return $"The total value of the timespan expressed as whole and fractional seconds";

                case "totalminutes":
                    return $"The total value of the timespan expressed as whole and fractional minutes";

                case "totalhours":
                    return $"The total value of the timespan expressed as whole and fractional hours";

                case "totaldays":
                    return $"The total value of the timespan expressed as whole and fractional days";

                case "text":
                case "longtext":
                    return $"A long string representation of the timespan";

                case "fullabbreviatedtext":
                    return $"A full string representation of the timespan using abbreviated unit names";

                case "shortabbreviatedtext":
                    return $"A short string representation of the timespan using abbreviated unit names";

                case "shorttext":
                    return $"A short string representation of the timespan with components separated with colons";

                case "shorttextpadded":
                    return $"A short string representation of the timespan with components separated with colons padded with zeros";

                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Member names match case-insensitively. An unknown name returns false with descriptor
        /// left null.
        /// </summary>
        public override bool TryGetMember(string name, out IDescriptor descriptor)
        {
            descriptor = null;
            // A null name throws here; the other descriptors in this group use a null-conditional
            // call instead.
            var lcName = name.ToLower();
            switch (lcName)
            {
                case "milliseconds":
                case "totalseconds":
                case "totalminutes":
                case "seconds":
                case "minutes":
                case "hours":
                case "days":
                case "totalmilliseconds":
                case "totalhours":
                case "totaldays":
                    // The lambda captures lcName rather than name, so the funcs always get the
                    // lower-case form their switches need. Each lookup builds a new descriptor.
                    descriptor = new PropertyValueDescriptor(this, new NumericDescriptor(), parent => GetTimeSpanNumericPropertyFunc(parent, lcName),
                        GetDescription(lcName));
                    return true;

                case "text":
                case "shorttext":
                case "longtext":
                case "fullabbreviatedtext":
                case "shortabbreviatedtext":
                case "shorttextpadded":
                    descriptor = new PropertyValueDescriptor(this, new TextDescriptor(), parent => GetTimeSpanTextPropertyFunc(parent, lcName),
                        GetDescription(lcName));
                    return true;

                // One parameter is declared, but FormatFunc itself accepts zero or one.
                case "format":
                    var definitions = new[] {new ParameterDefinition("formatString", typeof(string), true)};
                    descriptor =
                        new FunctionDescriptor(this, new TextDescriptor(), FormatFunc, definitions, "Converts the value of the current timespan to its equivalent string representation using the specified format");
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Unlike TimeDescriptor, a parent that is not a TimeSpanDescriptor throws rather than
        /// being read as unset. Strings are parsed with the current culture.
        /// </summary>
        private static TimeSpan GetParentValueAsTimeSpan(IDescriptor parent, string objectName)
        {
            // A null parent and a parent of any other type both take this branch and raise the
            // same message.
            if (!(parent is TimeSpanDescriptor numDescriptor))
                throw new QueryException($"Parent is missing for {objectName}");

            var parentValue = numDescriptor.GetObject();

            if (parentValue == null)
                throw new QueryException($"Function parent '{parent.FullPath}' has no value for {objectName}");

            // A TimeSpan is used directly. Any other object is parsed from its ToString text.
            if (parentValue is TimeSpan v)
                return v;
            // The culture-less TryParse uses the current culture. A bare number counts as days, so
            // "90" gives 90 days, while "01:30:00" gives 1 hour 30 minutes.
            if (!TimeSpan.TryParse(parentValue.ToString(), out var result))
                throw new QueryException($"Parent does not evaluate to the correct type (timeSpan) for {objectName}");

            return result;
        }

        /// <summary>
        /// The parent is read before the parameter count is checked, so a bad parent throws first
        /// even when there are too many arguments.
        /// </summary>
        protected object FormatFunc(IDescriptor parent, string[] parameters)
        {
            var parentVal = GetParentValueAsTimeSpan(parent, "function Format");
            if (parameters.Length > 1)
                throw new QueryException($"Too many parameters provided for Format function on '{parent.FullPath}'");
            // With no format string, TimeSpan's default "c" form is used, for example
            // "1.02:03:04".
            if (parameters.Length == 0)
                return parentVal.ToString();
            try
            {
                // Custom TimeSpan formats need escaped separators: "hh\:mm" gives "01:30" for
                // 1:30:00, while "hh:mm" throws FormatException and ends up as the QueryException
                // below.
                return parentVal.ToString(parameters[0]);
            }
            catch (FormatException)
            {
                throw new QueryException($"Invalid format '{parameters[0]}' provided for Format function on '{parent.FullPath}'");
            }
        }

        /// <summary>
        /// The names use display casing and resolve through the case-insensitive TryGetMember. The
        /// 17 entries match its cases one for one.
        /// </summary>
        public override IEnumerable<string> GetMemberNames()
        {
            return new[]
            {
                "Milliseconds",
                "Seconds",
                "Minutes",
                "Hours",
                "Days",
                "TotalMilliseconds",
                "TotalSeconds",
                "TotalMinutes",
                "TotalHours",
                "TotalDays",
                "Text",
                "FullAbbreviatedText",
                "ShortAbbreviatedText",
                "ShortText",
                "ShortTextPadded",
                "LongText",
                "Format"
            };
        }

        /// <summary>
        /// Parses text using the current culture only. On failure the result is TimeSpan.Zero.
        /// </summary>
        public static bool TryParseValue(string value, out TimeSpan result)
        {
            // The result is set to Zero before any return, so it is never left unassigned on
            // failure.
            result = TimeSpan.Zero;

            if (string.IsNullOrWhiteSpace(value))
                return false;
            var trimmedValue = value.Trim();
            // GetCultureInfo returns a cached read-only culture for the name, so user overrides to
            // the current culture's settings are not applied.
            var ci = System.Globalization.CultureInfo.GetCultureInfo(CultureInfo.CurrentCulture.Name);
            if (TimeSpan.TryParse(trimmedValue, ci, out result))
            {
                return true;
            }
            return false;
        }

        public override bool TryCoerce(string value, out IDescriptor descriptor)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                descriptor = null;
                return false;
            }

            // TryCoerce uses TimeSpan.TryParse without a culture argument, which may not match
            // what TryParseValue accepts.
            if (TimeSpan.TryParse(value.Trim(), out var timeSpan))
            {
                // The new descriptor gets the default "Text" member, so its ToString gives the
                // long summary.
                descriptor = new TimeSpanDescriptor(timeSpan);
                return true;
            }

            descriptor = null;
            return false;
        }

        public override string ToString()
        {
            // A descriptor that only has a Parent value still returns an empty string here.
            if (_value == null)
                return string.Empty;

            // Text is produced through the default member, "Text" unless the constructor is given
            // another. An unknown member name falls back to the humanized summary.
            return _defaultMember != null && TryGetMember(_defaultMember, out var member)
                ? member.ToString()
                : _value.ToHumanizedSummary();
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
        /// A TimeSpanDescriptor whose value comes from Parent as a string fails this test and is
        /// not comparable.
        /// </summary>
        private bool TryGetValue(IDescriptor descriptor, out TimeSpan value)
        {
            if (descriptor is TimeSpanDescriptor timeSpanDescriptor && timeSpanDescriptor.GetValue() is TimeSpan timeSpan)
            {
                value = timeSpan;
                return true;
            }

            value = default;
            return false;
        }

        /// <summary>
        /// The own side is read through GetValue as well, so a descriptor without _value can still
        /// compare when its Parent yields a TimeSpan.
        /// </summary>
        public override bool EqualTo(IDescriptor other)
        {
            // When either side has no timespan value, all three comparisons are false.
            if (TryGetValue(other, out var otherValue))
                return TryGetValue(this, out var ownValue) && ownValue == otherValue;

            return false;
        }

        public override bool GreaterThan(IDescriptor other)
        {
            if (TryGetValue(other, out var otherValue))
                return TryGetValue(this, out var ownValue) && ownValue > otherValue;

            return false;
        }

        /// <summary>
        /// For equal spans, both GreaterThan and LessThan return false and EqualTo returns true.
        /// </summary>
        public override bool LessThan(IDescriptor other)
        {
            if (TryGetValue(other, out var otherValue))
                return TryGetValue(this, out var ownValue) && ownValue < otherValue;

            return false;
        }
    }
}
