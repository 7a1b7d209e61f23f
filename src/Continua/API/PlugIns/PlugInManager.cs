/*
 * Finds the plug-in classes for TPlugIn that carry PlugInAttribute, describes them from their
 * attributes, and creates, fills, reads and clones instances of them. A lookup by name or alias
 * picks a type. CreatePlugInDescription turns that type's attributes into a PlugInDescription
 * listing its settable properties. The create and update methods walk that list, converting each
 * string with ConvertFromString before setting it by reflection, while the read methods go the
 * other way through ConvertToString, or ConvertToStringForExport for export text. Each manager
 * keeps a value-options getter factory and a cache of help-link resource managers, and a static
 * serializer cache serves DeepClone.
 */
using System;
using Continua.Shared.Exceptions;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Xml.Serialization;
using Continua.Common.Services.Faults;
using Continua.Shared.Extensibility;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using Constants = Continua.Shared.Constants.Constants;
using Log = Continua.Shared.Logging.Log;

namespace Continua.API.PlugIns
{
    /// <summary>
    /// Generic over the plug-in contract: discovery goes through TypeRegistry&lt;TPlugIn&gt; and
    /// created objects are cast to TPlugIn, so a resolved type that does not implement TPlugIn
    /// fails with InvalidCastException when an instance is created.
    /// </summary>
    public class PlugInManager<TPlugIn> where TPlugIn : class, IPlugIn
    {
        /// <summary>
        /// Supplies the getters that fill value options on property descriptions; the constructor
        /// stores whatever it is given, and a null factory makes CreatePlugInDescription leave
        /// value options unset instead of failing.
        /// </summary>
        private readonly PlugInPropertyValueOptionsGetterFactory _valueOptionsGetterFactory;
        /// <summary>
        /// One ResourceManager per help-link resource base name, used by GetHelpUrl and owned by
        /// this manager instance; keyed by name only, so the assembly of the first type that asks
        /// for a name serves every later lookup of that name.
        /// </summary>
        private readonly IDictionary<string, ResourceManager> _resourceManagers;
        /// <summary>
        /// Serializers used by DeepClone, one per cloned type and set of plug-in types.
        /// </summary>
        private static readonly ConcurrentDictionary<string, XmlSerializer> _cloneSerializers = new ConcurrentDictionary<string, XmlSerializer>();

        /// <summary>
        /// Raised synchronously from CreatePlugInDescription each time a description is built, not
        /// once per type; listing, name lookup, updates and property reads all rebuild
        /// descriptions, so handlers can run many times for one type and any exception they throw
        /// escapes from the calling method.
        /// </summary>
        public event EventHandler<PlugInEventArgs> PlugInFound;

        public PlugInManager(PlugInPropertyValueOptionsGetterFactory valueOptionsGetterFactory)
        {
            // Stored as given with no null check.
            _valueOptionsGetterFactory = valueOptionsGetterFactory;
            _resourceManagers = new Dictionary<string, ResourceManager>();
        }

        /// <summary>
        /// Builds a fresh default factory; the static helpers further down create their managers
        /// through this constructor.
        /// </summary>
        public PlugInManager() : this(new PlugInPropertyValueOptionsGetterFactory())
        { }

        /// <summary>
        /// Raises the PlugInFound event for the specified plug-in type and description.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="description"></param>
        protected void OnPlugInFound(Type type, PlugInDescription description)
        {
            // The null-conditional call lets descriptions be built when nobody has subscribed.
            PlugInFound?.Invoke(this, new PlugInEventArgs(type, description));
        }

        /// <summary>
        /// Returns a list of all plug-in types in the namespace of the specified plug-in type
        /// which are decorated with the PlugInAttribute.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<Type> GetPlugInTypes()
        {
            // Keeps registry types that carry PlugInAttribute directly or through a base class
            // (the true flag); the Where filter is deferred, so it runs again each time the result
            // is enumerated.
            return TypeRegistry<TPlugIn>.GetTypes().Where(t => Attribute.IsDefined(t, typeof(PlugInAttribute), true));
        }

        /// <summary>
        /// Returns a list of all plug-in types in the namespace of the specified plug-in type
        /// which are decorated with the PlugInAttribute.
        /// </summary>
        /// <param name="getValueOptions">
        /// Indicates whether the optionValues field of PlugInPropertyDescription should be populated.
        /// This can be used to constrain the reading of potentially large data sets.
        /// </param>
        /// <param name="excludeType"></param>
        /// <returns></returns>
        public IList<PlugInDescription> GetPlugInDescriptions(bool getValueOptions = true, Type excludeType = null)
        {
            IEnumerable<Type> plugIns = GetPlugInTypes();
            if (excludeType != null)
            {
                // Drops every type assignable to excludeType, which covers the type itself, its
                // subclasses and, for an interface, its implementers.
                plugIns = plugIns.Where(t => !excludeType.IsAssignableFrom(t));
            }
            // Builds a full description, raising PlugInFound, for each type, then sorts by the
            // attribute's Order and breaks ties by Name; e.g. B with Order 2, Z with Order 1 and A
            // with Order 1 come out as A, Z, B. ToList makes the descriptions get built once here.
            return plugIns.Select(x => this.CreatePlugInDescription(x, getValueOptions)).OrderBy(x => x.Order).ThenBy(x => x.Name).ToList();
        }

        /// <summary>
        /// Returns a list of plug-in types in the namespace of the specified plug-in type
        /// which are decorated with the PlugInAttribute then tries to match these to the provided plugin name.
        /// </summary>
        /// <param name="name">Name of the plug-in</param>
        /// <param name="getValueOptions">
        /// Indicates whether the optionValues field of PlugInPropertyDescription should be populated.
        /// This can be used to constrain the reading of potentially large data sets.
        /// </param>
        /// <returns></returns>
        public PlugInDescription GetPlugInDescription(string name, bool getValueOptions = true)
        {
            // Tries the attribute name and the aliases through GetPlugInTypeByName before the
            // slower fallback below.
            Type type = GetPlugInTypeByName(name);
            if (type != null)
            {
                return CreatePlugInDescription(type, getValueOptions);
            }

            // The fallback builds every description, with value options if requested, and matches
            // the description name ignoring case; when nothing matches, a
            // ResourceNotFoundException is thrown instead of returning null.
            var description = GetPlugInDescriptions(getValueOptions).FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (description == null)
                throw new ResourceNotFoundException("plugin", "name", name);

            return description;
        }

        public Type GetPlugInTypeByName(string name)
        {
            Type type = null;

            // Types are checked in the order GetPlugInTypes yields them and the first match wins,
            // so two plug-ins sharing a name or alias resolve to whichever the registry lists
            // first.
            foreach (Type currentType in GetPlugInTypes())
            {
                // The attribute is read without inheritance here, so a type whose attribute comes
                // only from a base class gives null and is skipped.
                PlugInAttribute attribute = currentType.GetCustomAttributes(typeof(PlugInAttribute), false).FirstOrDefault() as PlugInAttribute;
                if (attribute != null)
                {
                    // The name compare ignores case, so "msbuild" finds "MSBuild"; aliases below
                    // are split on commas without trimming and compared with case, so Aliases
                    // "Old, Legacy" matches "Old" and " Legacy" but not "Legacy" or "old".
                    if (attribute.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    {
                        type = currentType;
                        break;
                    }
                    //Search aliases for name
                    if (!string.IsNullOrEmpty(attribute.Aliases) && attribute.Aliases.Split(',').Contains(name))
                    {
                        type = currentType;
                        break;
                    }
                }
            }

            // Null when nothing matches, which includes a null name.
            return type;
        }

        /// <summary>
        /// Returns an instance of a plug-in which has been decorated with the PlugInAttribute and which is
        /// located in the namespace of the specified plug-in type.
        /// </summary>
        /// <param name="plugInName">The name of the plug-in for which the instance should be returned.</param>
        /// <param name="plugInProperties">A collection of property names and values. Only those properties which exist on the plug-in will be set, the rest will be ignored.</param>
        /// <param name="multiSelectArrayFormat"></param>
        /// <returns></returns>
        public TPlugIn CreateInstance(string plugInName, IDictionary<string, string> plugInProperties, 
            MultiSelectArrayFormat multiSelectArrayFormat = MultiSelectArrayFormat.NewlineDelimited, bool throwValidationExceptions = false)
        {
            try
            {
                // Checked first so that an empty name surfaces as a ValidationException, the one
                // kind the caller can ask to have rethrown.
                if(string.IsNullOrEmpty(plugInName))
                {
                    throw new ValidationException("No plugin type was provided when creating the plugin instance.");
                }
                // Value options are not needed to build an instance, so false skips loading them;
                // an unknown name throws ResourceNotFoundException into the catch below.
                var description = GetPlugInDescription(plugInName, false);
                return CreateInstance(description, plugInProperties, multiSelectArrayFormat);
            }
            catch (Exception ex)
            {
                // Only a ValidationException is rethrown, and only when throwValidationExceptions
                // is set; that covers the empty-name check and conversion failures from
                // UpdateInstanceProperties. Anything else, including an unknown name, a type that
                // cannot be resolved or an error from Loaded, is logged as an error and the method
                // returns null.
                if (throwValidationExceptions &&
                    ex is ValidationException validationException)
                {
                    throw;
                }
                Log.Write.Error("PlugIn Manager", "The following error occurred while retrieving the plugin with name '{0}': {1}",
                    plugInName, ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Returns an instance of a plug-in which has been decorated with the PlugInAttribute and which is
        /// located in the namespace of the specified plug-in type.
        /// </summary>
        /// <param name="plugInType">The implementing class of the IPlugIn for which the instance should be returned.</param>
        /// <param name="values">A collection of property names and values. Only those properties which exist on the plug-in will be set, the rest will be ignored.</param>
        /// <param name="multiSelectArrayFormat"></param>
        /// <returns></returns>
        public TPlugIn CreateInstance(Type plugInType, IDictionary<string, string> values, MultiSelectArrayFormat multiSelectArrayFormat = MultiSelectArrayFormat.NewlineDelimited)
        {
            if (plugInType == null)
                throw new PlugInLoadException(plugInType?.Name, $"The plug in of type '{plugInType}' could be loaded as it could not be found in the current app domains probing paths.");

            // Needs a public parameterless constructor, otherwise Activator throws
            // MissingMethodException; the cast throws InvalidCastException if the type does not
            // implement TPlugIn.
            var instance = (TPlugIn)Activator.CreateInstance(plugInType);
            if (instance == null)
                throw new PlugInLoadException(plugInType.Name, $"Failed to create an instance of plugin of type '{plugInType}'.");

            // A null dictionary leaves every property at whatever the constructor set; declared
            // defaults are not applied, unlike CreateDefaultInstance.
            if (values != null)
            {
                UpdateInstanceProperties(instance, values, multiSelectArrayFormat);
            }

            try
            {
                // Loaded runs only after the properties are set, so the plug-in sees its final
                // values; every create path in this class passes false.
                instance.Loaded(false);
            }
            catch (Exception ex)
            {
                // Here a failure in Loaded is wrapped, with the original exception text in the
                // message; the description overload below lets it propagate as thrown.
                throw new PlugInLoadException(plugInType.Name, $"Error calling Loaded on an instance of plugin of type '{plugInType}'. \n{ex}");
            }

            return instance;
        }

        /// <summary>
        /// Returns an instance of a plug-in which has been decorated with the PlugInAttribute and which is
        /// located in the namespace of the specified plug-in type.
        /// </summary>
        /// <param name="plugIn">The description of the plug-in for which the instance should be returned.</param>
        /// <param name="values">A collection of property names and values. Only those properties which exist on the plug-in will be set, the rest will be ignored.</param>
        /// <param name="multiSelectArrayFormat"></param>
        /// <returns></returns>
        public TPlugIn CreateInstance(PlugInDescription plugIn, IDictionary<string, string> values, MultiSelectArrayFormat multiSelectArrayFormat = MultiSelectArrayFormat.NewlineDelimited)
        {
            // TypeName has the form "Namespace.Type, AssemblyName" as built by
            // CreatePlugInDescription, so Type.GetType resolves it only when that assembly can be
            // loaded by its simple name.
            var type = Type.GetType(plugIn.TypeName);

            if (type == null)
                throw new PlugInLoadException(plugIn.TypeName, $"The plug in of type '{plugIn}' could be loaded as it could not be found in the current app domains probing paths.");

            var instance = (TPlugIn)Activator.CreateInstance(type);
            if (instance == null)
                throw new PlugInLoadException(plugIn.TypeName, $"Failed to create an instance of plugin of type '{plugIn}'.");

            if (values != null)
            {
                UpdateInstanceProperties(instance, values, multiSelectArrayFormat);
            }
            // Not wrapped: an exception from Loaded reaches the caller unchanged.
            instance.Loaded(false);

            return instance;
        }

        /// <summary>
        /// Builds a description from the runtime type without value options;
        /// CreatePlugInDescription throws ArgumentException itself for a type without the
        /// attribute.
        /// </summary>
        public PlugInDescription GetPlugInDescriptionFromInstance(TPlugIn instance)
        {
            if (instance == null) throw new ArgumentException("PlugIn is missing.");
            var type = instance.GetType();
            var desc = this.CreatePlugInDescription(type, false);
            return (desc == null) ?
                throw new ArgumentException(
                    "PlugIn of type '" + type.AssemblyQualifiedName + "' has not been decorated with the PlugIn attribute.") : desc;
        }

        /// <summary>
        /// Takes the specified plug-in instance and returns a collection of property names and values.
        /// </summary>
        /// <param name="instance">The plug-in instance from which the collection of property names and values should be extracted.</param>
        /// <param name="includeOnlyProperties">Only these properties will be included in the returned dictionary. Can be null in which case all will be included.</param>
        /// <param name="useDisplayNameForEnumeration"></param>
        /// <returns></returns>
        public Dictionary<string, string> GetPlugInPropertiesFromInstance(TPlugIn instance, List<string> includeOnlyProperties = null, bool getEncryptedValues = false, bool useDisplayNameForEnumeration = false)
        {
            var plugInProperties = GetPlugInPropertiesWithProtectedFlagFromInstance(instance, includeOnlyProperties, getEncryptedValues, useDisplayNameForEnumeration);
            // Keeps only the value of each entry, dropping the protected flag; a protected value
            // is still the text the plug-in reported.
            return plugInProperties.ToDictionary(x => x.Key, x => x.Value.Item1);
        }

        /// <summary>
        /// Takes the specified plug-in instance and returns a collection of property names and values.
        /// </summary>
        /// <param name="instance">The plug-in instance from which the collection of property names and values should be extracted.</param>
        /// <param name="includeOnlyProperties">Only these properties will be included in the returned dictionary. Can be null in which case all will be included.</param>
        /// <param name="useDisplayNameForEnumeration"></param>
        /// <returns></returns>
        public Dictionary<string, (string Value, bool IsProtected)> GetPlugInPropertiesWithProtectedFlagFromInstance(TPlugIn instance, List<string> includeOnlyProperties = null, bool getEncryptedValues = false, bool useDisplayNameForEnumeration = false)
        {
            var destination = new Dictionary<string, (string Value, bool IsProtected)>();

            // Uses the runtime type, so properties of a derived plug-in class are read even when
            // the instance is typed as its base.
            var type = instance.GetType();
            var description = GetPlugInDescriptionFromInstance(instance);
            foreach (var property in description.Properties)
            {
                // includeOnlyProperties is matched by exact, case-sensitive property name; null
                // includes every described property.
                if (includeOnlyProperties == null ||
                    includeOnlyProperties.Contains(property.PropertyName))
                {
                    var info = type.GetProperty(property.PropertyName);

                    // A name that appears twice in the description is read once; the first
                    // occurrence wins.
                    if (!destination.ContainsKey(property.PropertyName))
                    {
                        string foundValue;
                        bool isProtected;

                        // The plug-in itself decides what is protected: through
                        // GetEncryptedPropertyValue when getEncryptedValues is set, otherwise
                        // GetProtectedPropertyValue. A true result means the text it hands back is
                        // used as is, without conversion.
                        if (getEncryptedValues)
                        {
                            isProtected = instance.GetEncryptedPropertyValue(property.PropertyName, out foundValue);
                        }
                        else
                        {
                            isProtected = instance.GetProtectedPropertyValue(property.PropertyName, out foundValue);
                        }

                        // Unprotected properties are read by reflection and formatted with
                        // ConvertToString; a null value is stored as null rather than a type
                        // default, so an unset string property gives (null, false).
                        if (!isProtected)
                        {
                            object plugInPropertyValue = info.GetValue(instance, null);
                            foundValue = plugInPropertyValue == null ? null : ConvertToString(plugInPropertyValue, info.PropertyType, property.Type, useDisplayNameForEnumeration);
                        }
                       
                        destination.Add(property.PropertyName, (foundValue, isProtected));
                    }
                }
            }

            return destination;
        }

        /// <summary>
        /// Gets given property for given instance
        /// </summary>
        /// <param name="instance">Plug-in instance from which the property should be returned</param>
        /// <param name="property"></param>
        /// <returns>Null if not found</returns>
        public object GetInstancePropertyValue(TPlugIn instance, PlugInPropertyDescription property)
        {
            // Looks the name up on the runtime type; a name the type lacks gives null, which
            // cannot be told apart from a property whose value is null.
            var info = instance.GetType().GetProperty(property.PropertyName);
            if(info != null)
            {
                return info.GetValue(instance, null);
            }
            return null;
        }

        /// <summary>
        /// Updates an existing plug-in instance with a collection of property names and values.
        /// </summary>
        /// <param name="instance">The plug-in instance which should be updated.</param>
        /// <param name="values">
        /// A collection of property names and values. Only those properties which exist on the
        /// plug-in will be set, the rest will be ignored.
        /// </param>
        /// <param name="multiSelectArrayFormat"></param>
        public void UpdateInstanceProperties(TPlugIn instance, IDictionary<string, string> values,
            MultiSelectArrayFormat multiSelectArrayFormat = MultiSelectArrayFormat.NewlineDelimited)
        {
            // The description is rebuilt from the runtime type on every call, which also raises
            // PlugInFound.
            var type = instance.GetType();
            var plugIn = CreatePlugInDescription(type, false);
            if (plugIn == null)
                throw new ArgumentException("PlugIn of type '" + type.AssemblyQualifiedName + "' has not been decorated with the PlugIn attribute.");

            foreach (var plugInProperty in plugIn.Properties)
            {
                var info = type.GetProperty(plugInProperty.PropertyName);
                
                // Only names present in values are touched and the rest keep their current values;
                // values must not be null.
                if (values.ContainsKey(plugInProperty.PropertyName))
                {
                    var value = values[plugInProperty.PropertyName];
                    // The raw string goes to SetProtectedPropertyValue first; when that returns
                    // true, conversion and the reflection set are skipped for this property.
                    if (!instance.SetProtectedPropertyValue(plugInProperty.PropertyName, value))
                    {
                        try
                        {
                            // The declared plug-in property type steers array splitting; e.g.
                            // "a\nb" for a string[] property becomes ["a", "b"].
                            var convertedValue = ConvertFromString(value, info.PropertyType, multiSelectArrayFormat, plugInProperty.Type);
                            // A null result, which a null input gives for any non-array property,
                            // leaves the property unchanged rather than clearing it.
                            if (convertedValue != null)
                            {
                                info.SetValue(instance, convertedValue, null);
                            }
                        }
                        catch (Exception err)
                        {
                            // Any conversion or setter error becomes a ValidationException naming
                            // the property, so the first bad value stops the loop while properties
                            // already set keep their new values.
                            throw new ValidationException("Could not set values on plug-in as not all values were in the correct format.",
                                new[] { new ValidatedField(plugInProperty.PropertyName, err.Message) });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Updates an existing plug-in instance with a collection of property names and values.
        /// </summary>
        /// <param name="instance">The plug-in instance which should be updated.</param>
        /// <param name="values">
        /// A collection of property names and values. Only those properties which exist on the
        /// plug-in will be set, the rest will be ignored.
        /// </param>
        /// <param name="setNullValuesToTypeDefault"></param>
        /// <param name="plugInDescription"></param>
        public void OverwriteInstanceProperties(TPlugIn instance, IDictionary<string, string> values,
            MultiSelectArrayFormat multiSelectArrayFormat = MultiSelectArrayFormat.NewlineDelimited, bool setNullValuesToTypeDefault = false, PlugInDescription plugInDescription = null)
        {
            var type = instance.GetType();
            // A supplied description is used as is, which skips the rebuild and the PlugInFound
            // event.
            if (plugInDescription == null)
            {
                plugInDescription = CreatePlugInDescription(type, false);
            }

            if (plugInDescription == null)
                throw new ArgumentException("PlugIn of type '" + type.AssemblyQualifiedName + "' has not been decorated with the PlugIn attribute.");

            foreach (var plugInProperty in plugInDescription.Properties)
            {
                var info = type.GetProperty(plugInProperty.PropertyName);
                // Starts from the declared Default, so a described property missing from values is
                // reset to its default instead of kept; this is what sets this method apart from
                // UpdateInstanceProperties. values must not be null.
                string valueString = plugInProperty.Default;

                if (values.ContainsKey(plugInProperty.PropertyName))
                {
                    valueString = values[plugInProperty.PropertyName];
                }
                
                // Protected properties receive the value too, defaults included.
                if (!instance.SetProtectedPropertyValue(plugInProperty.PropertyName, valueString))
                {
                    try
                    {
                        var convertedValue = ConvertFromString(valueString, info.PropertyType, multiSelectArrayFormat, plugInProperty.Type);
                        // With the flag set, a null conversion result becomes the type default;
                        // e.g. a null Default on an int property sets 0 instead of leaving the old
                        // value, and on a string property sets empty text.
                        if (setNullValuesToTypeDefault)
                        {
                            convertedValue = NullToDefault(convertedValue, info.PropertyType);
                        }

                        if (convertedValue != null)
                        {
                            info.SetValue(instance, convertedValue, null);
                        }
                    }
                    catch (Exception err)
                    {
                        throw new ValidationException("Could not set values on plug-in as not all values were in the correct format.",
                            new[] { new ValidatedField(plugInProperty.PropertyName, err.Message) });
                    }
                }
            }
        }

        /// <summary>
        /// Turns the stored text of a property into an object of targetType by picking a branch per
        /// type; propertyType matters only for how array text is split. Guid, enum and the closing
        /// Convert.ChangeType throw on bad text, while TimeSpan and DateTime fall back to fixed
        /// values instead.
        /// </summary>
        public object ConvertFromString(string value, Type targetType, MultiSelectArrayFormat multiSelectArrayFormat, PlugInPropertyType propertyType = PlugInPropertyType.Text)
        {
            // Nullable<T> is reduced to T, so int? takes the Int32 branch; the null check below
            // still returns null for null text.
            if (targetType.IsGenericType && targetType.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                targetType = Nullable.GetUnderlyingType(targetType);
            }
            if (targetType.IsArray)
            {
                string[] breaks;
                // Null or empty text gives an empty array, never null, so an array property is
                // always assigned by the callers.
                if (string.IsNullOrEmpty(value))
                {
                    breaks = new string[0];
                }
                else if (propertyType == PlugInPropertyType.MultipleSelection && multiSelectArrayFormat == MultiSelectArrayFormat.CommaDelimited)
                {
                    // The comma format applies only to MultipleSelection properties when the
                    // caller asks for it; parsing then follows CommaDelimitedStringToList.
                    breaks = value.CommaDelimitedStringToList().ToArray();
                }
                else
                {
                    // Every other array is one element per line, split on the '\n' character
                    // alone.
                    breaks = value.Split('\n');
                }

                var valueArray = Array.CreateInstance(targetType.GetElementType(), breaks.Length);
                for (int i = 0; i < breaks.Length; i++)
                {
                    // Elements are converted recursively with the default Text type; e.g. "1\n2"
                    // for an int[] gives [1, 2], and one bad element throws for the whole array.
                    var convert = ConvertFromString(breaks[i], targetType.GetElementType(), multiSelectArrayFormat);
                    valueArray.SetValue(convert, i);
                }
                return valueArray;
            }
            else if (null == value)
            {
                return null;
            }
            else if (targetType == typeof(Guid) || targetType == typeof(Guid?))
            {
                // Empty text maps to Guid.Empty; any other text that is not a GUID makes
                // Guid.Parse throw FormatException.
                return value == string.Empty ? Guid.Empty : Guid.Parse(value);
            }
            else if (targetType.IsEnum)
            {
                // Enum.Parse accepts a member name with exact case or a numeric string, and throws
                // ArgumentException for an unknown name.
                return Enum.Parse(targetType, value);
            }
            else if (typeof(Enumeration).IsAssignableFrom(targetType))
            {
                // Digits select by value and anything else by display name; e.g. "2" looks up
                // value 2, while "Daily" looks up display name "Daily".
                if (int.TryParse(value, out int enumVal))
                {
                    return Enumeration.FromValueOrDefault(targetType, enumVal);
                }
                else
                {
                    return Enumeration.FromDisplayNameOrDefault(targetType, value.ToString());
                }
            }
            else if (targetType == typeof(TimeSpan) || targetType == typeof(TimeSpan?))
            {
                // Standard TimeSpan text is tried first, e.g. "01:30:00"; a bare number parses as
                // days, so "15" is fifteen days, not minutes.
                if (TimeSpan.TryParse(value, out TimeSpan t))
                {
                    return t;
                }
                else
                {
                    // Otherwise a two-line "count\nunit" form is expected: "15\nMinutes" gives 15
                    // minutes, "2\nHours" gives 2 hours, and any other unit word counts as days;
                    // the unit is trimmed and compared with case.
                    string[] tokens = value.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    if (tokens.Length == 2 && int.TryParse(tokens[0], out int val))
                    {
                        string type = tokens[1].Trim();
                        if (type.Equals("Minutes"))
                        {
                            return TimeSpan.FromMinutes(val);
                        }
                        else if (type.Equals("Hours"))
                        {
                            return TimeSpan.FromHours(val);
                        }
                        else
                        {
                            return TimeSpan.FromDays(val);
                        }
                    }
                    else
                    {
                        // Text in neither form gives TimeSpan.Zero instead of an error.
                        return TimeSpan.Zero;
                    }
                }
            }
            else if (targetType == typeof(DateTime) || targetType == typeof(DateTime?))
            {
                DateTime dateTime;
                // Formats are tried in order: the three ending in 'Z' use the invariant culture
                // and are read as UTC, while the two without 'Z' use the current culture, are read
                // as local time and adjusted to UTC. Time-only formats take the current date.
                if (DateTime.TryParseExact(value, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dateTime))
                {
                    return dateTime;
                }
                else if (DateTime.TryParseExact(value, "HH:mm:ss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dateTime))
                {
                    return dateTime;
                }
                else if (DateTime.TryParseExact(value, "yyyy-MM-dd'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dateTime))
                {
                    return dateTime;
                }
                else if (DateTime.TryParseExact(value, "HH:mm:ss", CultureInfo.CurrentCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeLocal, out dateTime))
                {
                    return dateTime;
                }
                else if (DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.CurrentCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeLocal, out dateTime))
                {
                    return dateTime;
                }
                else
                {
                    // Text in none of the five formats returns Constants.MinSqlDateTimeUtc rather
                    // than throwing.
                    return Constants.MinSqlDateTimeUtc;
                }
            }
            else if (targetType == typeof(Int32) || targetType == typeof(Int32?))
            {
                // Empty text is 0 for Int32; for a type such as bool, empty text would reach
                // Convert.ChangeType and throw.
                if(value == String.Empty)
                {
                    return 0;
                }
                else if(Int32.TryParse(value, out int n))
                {
                    return n;
                }
                // lets use conversion below if this value cannot be parsed
            }

            // Remaining types such as string, bool, long and double go through Convert.ChangeType
            // with the current culture, so decimal separators follow that culture and bad text
            // throws FormatException; an Int32 that failed TryParse also lands here, so
            // "12345678901" throws OverflowException.
            return Convert.ChangeType(value, targetType, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Formats a property value for reading back out. For enums, TimeSpan and Guid the text is
        /// in a form ConvertFromString parses again, and arrays use the same newline split.
        /// </summary>
        private string ConvertToString(object value, Type sourceType, PlugInPropertyType pluginPropertyType = PlugInPropertyType.Text, bool useDisplayNameForEnumeration = false)
        {
            if (value == null)
            {
                return null;
            }
            else if (sourceType.IsArray)
            {
                var array = (Array)value;
                var parts = new string[array.Length];
                for (int i = 0; i < array.Length; i++)
                {
                    // Elements are formatted as Text whatever the property's own type is.
                    parts[i] = ConvertToString(array.GetValue(i), sourceType.GetElementType(), PlugInPropertyType.Text, useDisplayNameForEnumeration);
                }
                if (pluginPropertyType == PlugInPropertyType.MultipleSelection)
                {
                    // Multiple-selection arrays become quoted, comma-joined items with embedded
                    // quotes doubled; e.g. items a and b"c give "a","b""c".
                    return string.Join(",", parts.Select((x) => string.Format("\"{0}\"", x.Replace("\"", "\"\""))));
                }
                // Other arrays are joined by '\n', matching the line split in ConvertFromString.
                return string.Join("\n", parts);
            }
            else if (sourceType == typeof(Guid))
            {
                return value.ToString();
            }
            else if (sourceType.IsEnum)
            {
                // Enum.GetName returns null for a value that is not a defined member, such as a
                // combined flags value.
                return Enum.GetName(sourceType, value);
            }
            else if (typeof(Enumeration).IsAssignableFrom(sourceType))
            {
                var e = value as Enumeration;
                if(e == null)
                {
                    return null;
                }
                else 
                {
                    // The numeric value by default and the display name on request;
                    // ConvertFromString reads both, since digit text goes to the value lookup.
                    if(useDisplayNameForEnumeration)
                    {
                        return e.DisplayName;
                    }
                    return e.Value.ToString();
                }
            }
            else if (sourceType == typeof(TimeSpan))
            {
                // TimeSpan.ToString gives the constant format, e.g. "01:30:00", or "2.00:00:00"
                // for two days, which TimeSpan.TryParse reads back.
                return ((TimeSpan?)value ?? TimeSpan.Zero).ToString();
            }
            else if (sourceType == typeof(DateTime) || sourceType == typeof(DateTime?))
            {
                var theDateTime = ((DateTime?)value ?? DateTime.MinValue);
                // Local and Unspecified values are converted to UTC before formatting;
                // ToUniversalTime treats Unspecified as local time.
                if (theDateTime.Kind != DateTimeKind.Utc)
                { 
                    theDateTime = theDateTime.ToUniversalTime();
                }
                return theDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
            }

            // Everything else is formatted with the current culture, then normalized for numeric
            // and boolean property types.
            string valueString = Convert.ToString(value, CultureInfo.CurrentCulture);

            valueString = ConvertValueToValidStringForPropertyType(pluginPropertyType, valueString);
            
            return valueString;
        }

        private string ConvertNullToDefaultStringForPropertyType(PlugInPropertyType pluginPropertyType)
        {
            // Used only by the export path, where a null value must still give text: "0" for
            // numeric, "false" for boolean, empty for every other type.
            switch (pluginPropertyType)
            {
                case PlugInPropertyType.Numeric:
                    Log.Write.Debug("Plugin Model Converter", 
                        "Value is null - returning 0");
                    return "0";
                case PlugInPropertyType.Boolean:
                    Log.Write.Debug("Plugin Model Converter",
                        "Value is null - returning false");
                    return "false";
                default:
                    Log.Write.Debug("Plugin Model Converter",
                        "Value is null - returning empty string");
                    return String.Empty;
            }
        }

        private string ConvertValueToValidStringForPropertyType(PlugInPropertyType pluginPropertyType, string value)
        {
            // Blank numeric text becomes "0"; boolean text becomes "false" when blank and is
            // lowercased otherwise, so "True" from Convert.ToString(true) comes out as "true".
            // Other types pass through unchanged.
            switch (pluginPropertyType)
            {
                case PlugInPropertyType.Numeric:
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return "0";
                    }
                    break;
                case PlugInPropertyType.Boolean:
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return "false";
                    }
                    else
                    {
                       return value.ToLower();
                    }
            }
            return value;
        }


        /// <summary>
        /// Export variant of ConvertToString: null becomes a type default instead of null,
        /// Enumeration values are written by display name, array elements are exported recursively
        /// as Text, and Int32 or Int64 values are clamped to the property's validation rule.
        /// </summary>
        public string ConvertToStringForExport(object value, Type sourceType, PlugInPropertyType pluginPropertyType = PlugInPropertyType.Text, PluginValidationType pluginPropertyValidationType = PluginValidationType.None)
        {
            if (value == null)
            {
                return ConvertNullToDefaultStringForPropertyType(pluginPropertyType);
            }
            else if (sourceType.IsArray)
            {
                Log.Write.Debug("Plugin Model Converter",
                    "Source type is array");
                var array = (Array)value;
                var parts = new string[array.Length];
                for (int i = 0; i < array.Length; i++)
                {
                    parts[i] = ConvertToStringForExport(array.GetValue(i), sourceType.GetElementType());
                }
                if (pluginPropertyType == PlugInPropertyType.MultipleSelection)
                {
                    // Null elements are written as empty quoted items, so items a and null give
                    // "a","".
                    return string.Join(",", parts.Select((x) => "\"" + (x == null ? string.Empty : x.Replace("\"", "\"\"")) + "\""));
                }
                return string.Join("\n", parts);
            }
            else if (sourceType == typeof(Guid))
            {
                Log.Write.Debug("Plugin Model Converter",
                    "Returning guid string");
                return value.ToString();
            }
            else if (sourceType.IsEnum)
            {
                Log.Write.Debug("Plugin Model Converter",
                    "Source type is enum");
                return Enum.GetName(sourceType, value);
            }
            else if (typeof(Enumeration).IsAssignableFrom(sourceType))
            {
                Log.Write.Debug("Plugin Model Converter",
                    "Source type is Enumeration");
                var e = value as Enumeration;
                // Always the display name here, whereas ConvertToString defaults to the numeric
                // value.
                return e?.DisplayName;
            }
            else if (sourceType == typeof(TimeSpan))
            {
                Log.Write.Debug("Plugin Model Converter",
                    "Source type is TimeSpan");
                return ((TimeSpan?)value ?? TimeSpan.Zero).ToString();
            }
            else if (sourceType == typeof(DateTime) || sourceType == typeof(DateTime?))
            {
                Log.Write.Debug("Plugin Model Converter",
                    "Source type is DateTime");
                var theDateTime = ((DateTime?)value ?? DateTime.MinValue);
                if (theDateTime.Kind != DateTimeKind.Utc)
                {
                    theDateTime = theDateTime.ToUniversalTime();
                }
                return theDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
            }

            Log.Write.Debug("Plugin Model Converter",
                "Converting using System.Convert");
            string valueString = Convert.ToString(value, CultureInfo.CurrentCulture);
            valueString = ConvertValueToValidStringForPropertyType(pluginPropertyType, valueString);

            if (sourceType == typeof(Int32) || sourceType == typeof(Int64)) // null is not needed here as it'll reach return above
            {
                // PositiveInteger turns "0" or any negative into "1", and PositiveIntegerOr0 turns
                // a negative into "0"; e.g. -5 exports as "1" under the first rule and "0" under
                // the second, while 7 is kept under both.
                if(pluginPropertyValidationType == PluginValidationType.PositiveInteger)
                {
                    if(valueString == "0" || valueString.StartsWith("-"))
                    {
                        valueString = "1";
                    }
                }
                if (pluginPropertyValidationType == PluginValidationType.PositiveIntegerOr0)
                {
                    if (valueString.StartsWith("-"))
                    {
                        valueString = "0"; 
                    }
                }
            }

            return valueString;
        }

        public TPlugIn CreateDefaultInstance(string plugInTypeName,
                                             IDictionary<string, string> values = null, 
                                             MultiSelectArrayFormat multiSelectArrayFormat = MultiSelectArrayFormat.NewlineDelimited,
                                             bool throwValidationExceptions = true,
                                             bool setNullValuesToTypeDefault = false, 
                                             PlugInDescription plugInDescription = null)
        {
            // An unknown name or alias gives null here instead of an exception.
            var plugInType = GetPlugInTypeByName(plugInTypeName);
            if (plugInType == null)
            {
                return null;
            }
            return CreateDefaultInstance(
                plugInType, 
                values, 
                multiSelectArrayFormat, 
                throwValidationExceptions, 
                setNullValuesToTypeDefault, 
                plugInDescription);
        }

        private static object NullToDefault(object value, Type type)
        {
            // A null value becomes the default of a value type, built by Activator (0, false,
            // TimeSpan.Zero), or empty text for string; other reference types stay null and the
            // caller then leaves the property unset.
            if(value == null)
            {
                if (type.IsValueType)
                {
                    value = Activator.CreateInstance(type);
                }
                else if(type == typeof(string))
                {
                    value = string.Empty;
                }
            }

            return value;
        }

        public TPlugIn CreateDefaultInstance(Type plugInType, 
                                             IDictionary<string, string> values = null, 
                                             MultiSelectArrayFormat multiSelectArrayFormat = MultiSelectArrayFormat.NewlineDelimited, 
                                             bool throwValidationExceptions = true, 
                                             bool setNullValuesToTypeDefault = false,
                                             PlugInDescription plugInDescription = null)
        {
            // Needs a public parameterless constructor and a type implementing TPlugIn, as in
            // CreateInstance.
            var instance = (TPlugIn)Activator.CreateInstance(plugInType);
            if (instance == null)
                return instance;

            if(plugInDescription == null)
            {
                plugInDescription = CreatePlugInDescription(plugInType, false);
            }
            if (plugInDescription == null)
                throw new ArgumentException("PlugIn of type '" + plugInType.AssemblyQualifiedName + "' has not been decorated with the PlugIn attribute.");
            // Unlike CreateInstance, every described property is assigned, from values when
            // present and from the declared Default otherwise, so the result reflects the
            // attribute defaults.
            foreach (var plugInProperty in plugInDescription.Properties)
            {
                var info = plugInType.GetProperty(plugInProperty.PropertyName);
                string valueString = plugInProperty.Default;
                // values may be null here, in which case only the declared defaults are applied.
                if (values != null && values.ContainsKey(plugInProperty.PropertyName))
                {
                    valueString = values[plugInProperty.PropertyName];
                }
                // The raw string goes to SetProtectedPropertyValue first; only when that returns
                // false is it converted and set by reflection.
                if (!instance.SetProtectedPropertyValue(plugInProperty.PropertyName, valueString))
                {
                    try
                    {
                        var convertedValue = ConvertFromString(valueString, info.PropertyType, multiSelectArrayFormat, plugInProperty.Type);
                        if(setNullValuesToTypeDefault)
                        {
                            convertedValue = NullToDefault(convertedValue, info.PropertyType);
                        }

                        if (convertedValue != null)
                        {
                            info.SetValue(instance, convertedValue, null);
                        }
                    }
                    catch (Exception err)
                    {
                        // With throwing off, a bad value is logged and skipped, leaving that
                        // property at its constructed value while the remaining properties are
                        // still set.
                        if (throwValidationExceptions)
                        {
                            throw new ValidationException("Could not set values on plug-in as not all values were in the correct format.",
                                new[] { new ValidatedField(plugInProperty.PropertyName, err.Message) });
                        }
                        else
                        {
                            Log.Write.Error("PlugIn Manager", "Could not set values on plug-in as not all values were in the correct format. Property Name: '{0}'. Details: {1}",
                                    plugInProperty.PropertyName, err.ToDetailedString());
                        }
                    }
                }
            }
            // Called once, after every property, including any that failed and were only logged.
            instance.Loaded(false);
            return instance;
        }

        /// <summary>
        /// Attempts to find a plugin in the same namespace as IPlugin and, if one is found, it will move on to call CreatePlugInDescription
        /// to get the description.
        /// </summary>
        /// <param name="plugInTypeName"></param>
        /// <param name="getValueOptions"></param>
        /// <returns></returns>
        public PlugInDescription CreatePlugInDescription(string plugInTypeName, bool getValueOptions)
        {
            // Null for an unknown name, whereas GetPlugInDescription throws.
            Type type = GetPlugInTypeByName(plugInTypeName);

            if (type == null)
            {
                return null;
            }
            return CreatePlugInDescription(type, getValueOptions);
        }

        /// <summary>
        /// Creates a PlugInDescription object from a specified Type
        /// </summary>
        /// <param name="type"></param>
        /// <param name="getValueOptions"></param>
        /// <returns></returns>
        public PlugInDescription CreatePlugInDescription(Type type, bool getValueOptions)
        {
            // Reads the attribute without inheritance and throws ArgumentException for a type that
            // lacks it.
            var pluginAttribute = type.GetCustomAttributes(typeof(PlugInAttribute), false).Cast<PlugInAttribute>().SingleOrDefault();
            if (pluginAttribute == null)
                throw new ArgumentException("Could not load plug-in of type '" + type.Name + "' as it has not been decorated with the PlugInAttribute", "type");

            var properties = new List<PlugInPropertyDescription>();
            // Properties with no Group go to this tab, which falls back to the plug-in name when
            // DefaultTabName is empty.
            string defaultTabName = String.IsNullOrEmpty(pluginAttribute.DefaultTabName) ?
                pluginAttribute.Name : pluginAttribute.DefaultTabName;

            bool isPremium = false;
            if(pluginAttribute.IsPremium)
            {
                isPremium = true;
            }

            // Keywords are split on commas and trimmed, e.g. "build, deploy," gives ["build",
            // "deploy"]; no Keywords gives an empty array.
            var terms = pluginAttribute.Keywords?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray() ?? new string[0];
            // Only public properties carrying PlugInPropertyAttribute, inherited attributes
            // included, become described properties, in the order GetProperties returns them.
            foreach (var pi in type.GetProperties())
            {
                var propAttr = pi.GetCustomAttributes(typeof(PlugInPropertyAttribute), true).Cast<PlugInPropertyAttribute>().SingleOrDefault();
                if (propAttr != null)
                {
                    List<PlugInPropertyValueOption> valueOptions = null;
                    // Value options load only when requested, when the attribute names a getter
                    // type and when a factory exists; otherwise valueOptions stays null.
                    if (getValueOptions &&
                        propAttr.ValueOptionsGetterType != null &&
                        _valueOptionsGetterFactory != null)
                    {
                        IPlugInPropertyValueOptionsGetter valueOptionsGetter =
                            _valueOptionsGetterFactory.GetInstance(propAttr.ValueOptionsGetterType);

                        string tagFilter = propAttr.ValueOptionsGetterTagFilter ?? string.Empty;
                        string blankSelectionText = propAttr.ValueOptionsGetterBlankSelectionText;
                        string excludeDisplayNames = propAttr.ValueOptionsGetterExcludeDisplayNames;
                        bool isRequired = propAttr.IsRequired;

                        var targetType = pi.PropertyType;
                        // For name-value pair properties the getter can be pointed at a type other
                        // than the property's own.
                        if (propAttr.Type == PlugInPropertyType.NameValuePairSelection || propAttr.Type == PlugInPropertyType.NameValuePairList)
                        {
                            if (propAttr.ValueOptionsGetterTargetType != null)
                            {
                                targetType = propAttr.ValueOptionsGetterTargetType;
                            }
                        }

                        // The getter receives the target type, the plug-in type and the
                        // attribute's filter settings, with a null tag filter passed as empty
                        // text.
                        valueOptions =
                            valueOptionsGetter.GetValueOptions(
                                targetType,
                                type,
                                tagFilter,
                                blankSelectionText,
                                excludeDisplayNames,
                                isRequired).ToList();
                    }

                    var group = propAttr.Group;
                    if (string.IsNullOrEmpty(group))
                    {
                        group = defaultTabName;
                    }

                    // Each rule list comes from this property's own attributes; a property without
                    // such attributes gets empty arrays, not null.
                    var property =
                        new PlugInPropertyDescription(pi.Name, propAttr, group, valueOptions)
                        {
                            VisibilityRules = pi.GetCustomAttributes(typeof(VisibilityRuleAttribute), false).
                                                 Cast<VisibilityRuleAttribute>().
                                                 Select(x => new VisibilityRule(x.Name, x.Operator, x.Value, x.UseTag)).
                                                 ToArray()
                        };
                    // Conditional Value Rules
                    property.ConditionalValueRules = pi.GetCustomAttributes(typeof(ConditionalValueRuleAttribute), false).
                                                         Cast<ConditionalValueRuleAttribute>().
                                                         Select(x => new ConditionalValueRule(
                                                              x.ConditionFieldName,
                                                              x.ConditionOperator,
                                                              x.ConditionValue,
                                                              x.FieldIfTrue,
                                                              x.FieldIfFalse,
                                                              x.ValueIfTrue,
                                                              x.ValueIfFalse,
                                                              x.ResultJSFunction,
                                                              x.UseTag)).
                                                         ToArray();

                    // Disabled Rules
                    property.DisabledRules = pi.GetCustomAttributes(typeof(DisabledRuleAttribute), false).
                                                         Cast<DisabledRuleAttribute>().
                                                         Select(x => new DisabledRule(
                                                             x.Name,
                                                             x.Operator,
                                                             x.Value,
                                                             x.UseTag,
                                                             x.SetDisabledValue)).
                                                         ToArray();
                    // Conditional Default Rules
                    property.ConditionalDefaultRules = pi.GetCustomAttributes(typeof(ConditionalDefaultRuleAttribute), false).
                                                         Cast<ConditionalDefaultRuleAttribute>().
                                                         Select(x => new ConditionalDefaultRule(
                                                             x.ConditionFieldName,
                                                             x.ConditionOperator,
                                                             x.ConditionValues,
                                                             x.DefaultValues,
                                                             x.UseTag)).
                                                         ToArray();

                    properties.Add(property);
                }
            }
            // When group orders are declared but none names the default tab, the default tab is
            // added with order 0 so it has a place in the ordering; with none declared the list
            // stays empty.
            var groupOrderAttributes = type.GetCustomAttributes(typeof(PlugInGroupOrderAttribute), false).Cast<PlugInGroupOrderAttribute>().ToList();
            if (groupOrderAttributes.Any() &&
                groupOrderAttributes.FirstOrDefault(g => g.GroupName == defaultTabName) == null)
            {
                var defaultGroupOrderAttr = new PlugInGroupOrderAttribute(defaultTabName, 0);
                groupOrderAttributes.Add(defaultGroupOrderAttr);
            }
            var groupOrder = new List<PlugInGroupOrder>();
            foreach (var groupOrderAttribute in groupOrderAttributes)
            {
                var go = new PlugInGroupOrder(groupOrderAttribute.GroupName, groupOrderAttribute.GroupOrder);
                groupOrder.Add(go);
            }

            // Category descriptions, unlike group orders, are also taken from base classes.
            var categoryDescriptionAttributes = type.GetCustomAttributes(typeof(PlugInCategoryDescriptionAttribute), true).Cast<PlugInCategoryDescriptionAttribute>().ToList();
            var categoryDescriptions = new List<PlugInCategoryDescription>();
            foreach (var categoryDescriptionAttribute in categoryDescriptionAttributes)
            {
                var descr = new PlugInCategoryDescription(categoryDescriptionAttribute.CategoryName, categoryDescriptionAttribute.CategoryDescription);
                categoryDescriptions.Add(descr);
            }

            string helpUrl = GetHelpUrl(pluginAttribute, type);

            // TypeName uses the simple assembly name without a version, which
            // CreateInstance(PlugInDescription) resolves with Type.GetType.
            var plugInDescription = 
                new PlugInDescription($"{type.FullName}, {type.Assembly.GetName().Name}", 
                pluginAttribute.Category, pluginAttribute.Name, pluginAttribute.Description, groupOrder, properties, 
                categoryDescriptions, pluginAttribute.Deprecated, isPremium, pluginAttribute.NonEditable, helpUrl, 
                terms, pluginAttribute.DeprecatedDescription);
            plugInDescription.Order = pluginAttribute.Order;
            plugInDescription.DefaultInstanceName = pluginAttribute.DefaultInstanceName;
            // Stores the raw attribute value, which may be empty, not the fallback computed above.
            plugInDescription.DefaultTabName = pluginAttribute.DefaultTabName;
            // Handlers run before the description is returned to the caller.
            OnPlugInFound(type, plugInDescription);
            return plugInDescription;
        }

        private string GetHelpUrl(PlugInAttribute attribute, Type type)
        {
            // A literal HelpUrl wins; otherwise the link is looked up under HelpUrlKey in the
            // resource named by HelpUrlResource, and empty text is returned when neither is set.
            var helpUrl = attribute.HelpUrl ?? string.Empty;

            if (!string.IsNullOrWhiteSpace(helpUrl))
            {
                return helpUrl;
            }

            var resourceName = attribute.HelpUrlResource;

            if (string.IsNullOrWhiteSpace(resourceName))
            {
                return helpUrl;
            }

            // Created against the first requesting type's assembly and reused for that base name
            // for the life of this manager.
            if (!_resourceManagers.TryGetValue(resourceName,out ResourceManager resourceManager))
            {
                resourceManager = new ResourceManager(resourceName, type.Assembly);
                _resourceManagers.Add(resourceName, resourceManager);
            }

            if (resourceManager!=null)
            {
                // GetString returns null for a key that is not present, so a missing key gives a
                // null link, and it throws MissingManifestResourceException when the named
                // resource is absent from the assembly.
                helpUrl = resourceManager.GetString(attribute.HelpUrlKey);
            }

            return helpUrl;
        }

        /// <summary>
        /// Returns a list of all plug-in types in the namespace of the specified plug-in type
        /// which are decorated with the PlugInAttribute.
        /// </summary>
        /// <param name="provider"></param>
        /// <returns></returns>
        public static IEnumerable<Type> GetPlugInTypes(ICustomAttributeProvider provider)
        {
            // Each call builds a throwaway manager with the default factory.
            var manager = new PlugInManager<TPlugIn>();
            return manager.GetPlugInTypes();
        }

        /// <summary>
        /// Returns an instance of a plug-in which has been decorated with the PlugInAttribute and which is
        /// located in the namespace of the specified plug-in type.
        /// </summary>
        /// <param name="plugInName">The name of the plug-in.</param>
        /// <param name="plugInProperties">
        /// A collection of property names and values. Only those properties which exist on the
        /// plug-in will be set, the rest will be ignored.
        /// </param>
        /// <param name="multiSelectArrayFormat"></param>
        /// <returns></returns>
        public static TPlugIn CreatePlugInInstance(string plugInName, IDictionary<string, string> plugInProperties, 
            MultiSelectArrayFormat multiSelectArrayFormat = MultiSelectArrayFormat.NewlineDelimited, 
            bool throwValidationExceptions = false, bool logValidationExceptions = false)
        {
            try
            {
                if (string.IsNullOrEmpty(plugInName))
                {
                    throw new ValidationException("No plugin type was provided when creating the plugin instance.");
                }
                // A fresh manager on every call, so nothing is cached between calls; the
                // description is built without value options.
                PlugInManager<TPlugIn> manager = new PlugInManager<TPlugIn>();
                var description = manager.GetPlugInDescription(plugInName, false);
                return manager.CreateInstance(description, plugInProperties, multiSelectArrayFormat);
            }
            catch (Exception ex) when (ex is ValidationException || ex is ResourceNotFoundException)
            {
                // Validation failures and unknown names are rethrown on request. Otherwise they
                // are logged at error level when logValidationExceptions is set, or at debug level
                // when it is not, and null is returned.
                if (throwValidationExceptions)
                {
                    throw;
                }
                if (logValidationExceptions)
                {
                    Log.Write.Error("PlugIn Manager", "The following validation error occurred while retrieving the plugin with name '{0}': {1}",
                        plugInName, ex.Message);
                }
                else
                {
                    Log.Write.Debug("PlugIn Manager", "The following validation error occurred while retrieving the plugin with name '{0}': {1}",
                        plugInName, ex.ToDetailedString());
                }
            }
            catch (Exception ex)
            {
                // Exceptions of any other kind, such as a type that cannot be resolved or created,
                // are logged as errors and give null whatever the flags say.
                Log.Write.Error("PlugIn Manager", "The following error occurred while retrieving the plugin with name '{0}': {1}",
                        plugInName, ex.ToDetailedString());
            }

            return null;
        }

        public static T DeepClone<T>(T obj) where T: class, IPlugIn
        {
            // Copies a plug-in by XML-serializing it to memory and reading it back. Only state
            // that XmlSerializer handles, such as public read-write properties and fields, is
            // carried over, and Loaded is not called on the copy.
            using (var ms = new MemoryStream())
            {
                PlugInManager<T> manager = new PlugInManager<T>();
                // Every plug-in type registered for T is passed as an extra type, so members
                // holding other plug-in types can still be written and read.
                var extraTypes = manager.GetPlugInTypes().ToArray();
                // XmlSerializer instances built with extra types are not cached by the framework,
                // and each one generates a serialization assembly, so they are kept here keyed by
                // T and the ordered extra type names; the static field is shared by every manager
                // of the same TPlugIn.
                var serializer = _cloneSerializers.GetOrAdd(
                    typeof(T).AssemblyQualifiedName + "|" + string.Join("|", extraTypes.Select(t => t.AssemblyQualifiedName)),
                    _ => new XmlSerializer(typeof(T), extraTypes));

                serializer.Serialize(ms, obj);
                // Rewinds the stream so Deserialize reads from the start of what was just written.
                ms.Position = 0;
                return (T)serializer.Deserialize(ms);
            }
        }
    }
}
