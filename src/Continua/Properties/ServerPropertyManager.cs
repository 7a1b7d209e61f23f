/*
 * Reads and writes the server properties stored in the session's database and merges in values
 * from property collectors. Reads find a property by namespace and name, ignoring case. A setting
 * with no row falls back to the Defaults table, so it reads as its default rather than null.
 * SetProperty and UnsetProperty move a property between a user's value and its default or
 * collected value. CollectProperties refreshes that default or collected value from the collectors
 * that run on the server. Every write ends with SaveChanges on the session's database, and every
 * lookup goes through Query, Get or Find.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Continua.Shared;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.DTO;

namespace Continua.Properties
{
    /// <summary>
    /// The server properties on core_serverproperty. Namespaces and names compare ignoring case. A
    /// value read for a property that is not stored is its default below, if it has one, else null
    /// (default(T) for a typed read).
    /// </summary>
    internal class ServerPropertyManager : IServerPropertyManager
    {
        /// <summary>
        /// The defaults of the settings whose readers need a value when none is stored: the page
        /// size of the projects menu (a size of 0 shows no project) and the quiet period that
        /// repository triggers set to "Default" wait for.
        /// </summary>
        private static readonly Dictionary<string, string> Defaults = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Server.ProjectsView.Menu.PageSize", "20" },
            { "Server.RepositoryTrigger.QuietPeriodInSeconds.Default", "0" }
        };

        /// <summary>
        /// The session whose database holds the properties; every read, insert, delete and save of
        /// this manager goes through it.
        /// </summary>
        private readonly ISession _session;
        /// <summary>
        /// Used only by CollectProperties, to report a collector that failed.
        /// </summary>
        private readonly ILogger _log;

        public ServerPropertyManager(ISession session, ILogger log)
        {
            _session = session;
            _log = log;
        }

        public string GetPropertyValue(string @namespace, string name)
        {
            // A stored row wins even when its value is empty. Only a setting with no row falls
            // back to Defaults: with no row for Server.ProjectsView.Menu.PageSize this returns
            // "20", and with a row holding "" it returns "".
            var property = Find(@namespace, name);
            if (property != null)
                return property.Value;
            // The lookup key is the namespace and name joined with a dot, compared ignoring case
            // like the stored rows.
            return Defaults.TryGetValue(@namespace + "." + name, out var value) ? value : null;
        }

        /// <summary>
        /// The value converted to T; default(T) when there is none. A value that is not a T throws.
        /// </summary>
        public T GetPropertyValue<T>(string @namespace, string name)
        {
            var value = GetPropertyValue(@namespace, name);
            // A null, empty or whitespace-only value, stored or default, gives default(T), such as
            // 0 for int or false for bool, instead of a conversion error.
            if (string.IsNullOrWhiteSpace(value))
                return default(T);
            // The converter for T parses the trimmed text with the invariant culture. A stored "
            // 30 " read as int gives 30, and "1.5" read as double gives 1.5 whatever the server's
            // culture.
            return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(null, CultureInfo.InvariantCulture, value.Trim());
        }

        public PropertyDTO GetProperty(string @namespace, string name, bool throwIfMissing)
        {
            var property = Find(@namespace, name);
            // Defaults are not consulted here, so a setting known only from the Defaults table
            // counts as missing. With throwIfMissing false that raises nothing here.
            if (property == null && throwIfMissing)
                throw new ResourceNotFoundException("server property", "name", @namespace + "." + name);
            return property.Map<PropertyDTO>();
        }

        public IList<PropertyDTO> GetProperties()
        {
            // The query sorts by namespace, then by name, and is materialised before the rows are
            // mapped to DTOs.
            return Query().OrderBy(p => p.Namespace).ThenBy(p => p.Name).ToList().Map<PropertyDTO>();
        }

        public IDictionary<string, string> GetPropertiesAsDictionary(string @namespace)
        {
            var properties = Query();
            // A null namespace returns every property. Otherwise both sides are lowered so the
            // namespace matches ignoring case, as in Find.
            if (@namespace != null)
            {
                var lowerNamespace = @namespace.ToLower();
                properties = properties.Where(p => p.Namespace.ToLower() == lowerNamespace);
            }
            var dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in properties.ToList())
                dictionary[property.Namespace + "." + property.Name] = property.Value;
            return dictionary;
        }

        public PropertyDTO GetPropertyById(Guid id)
        {
            // Get throws ResourceNotFoundException for an unknown id, so a missing id never
            // reaches Map.
            return Get(id).Map<PropertyDTO>();
        }

        public PropertyDTO SetProperty(PropertyDTO propertyDTO, bool updateDefault)
        {
            // A non-empty id must name an existing row, or Get throws. With an empty id the
            // namespace and name find the row, and no match means a new property is made.
            var property = propertyDTO.Id != Guid.Empty ? Get(propertyDTO.Id) : Find(propertyDTO.Namespace, propertyDTO.PropertyName);
            if (property == null)
            {
                // Only a new property needs both parts. An update found by id keeps its stored
                // namespace and name whatever the DTO says.
                if (string.IsNullOrWhiteSpace(propertyDTO.Namespace) || string.IsNullOrWhiteSpace(propertyDTO.PropertyName))
                    throw new ValidationException("A server property needs a namespace and a name.");
                // A path listed in Defaults makes a built-in setting: it is not user-created and
                // keeps the default as its DefaultOrCollectedValue, so UnsetProperty later reverts
                // it instead of deleting it. Any other path makes a user-created property with a
                // null default.
                var hasDefault = Defaults.TryGetValue(propertyDTO.Namespace + "." + propertyDTO.PropertyName, out var defaultValue);
                property = new ServerProperty
                {
                    Namespace = propertyDTO.Namespace,
                    Name = propertyDTO.PropertyName,
                    ElementType = propertyDTO.PropertyType,
                    Description = propertyDTO.Description,
                    IsUserCreated = !hasDefault,
                    DefaultOrCollectedValue = defaultValue,
                    Value = propertyDTO.Value ?? string.Empty
                };
                // The insert is saved together with the value set below by the single SaveChanges.
                _session.Database.Insert(property);
            }
            else if (property.ReadOnly)
            {
                // The check applies only to stored rows. A read-only property refuses every new
                // value, including one meant to become its default.
                throw new ValidationException($"The server property '{property.Namespace}.{property.Name}' is read only.");
            }

            // A null value is stored as an empty string, which typed reads then turn into
            // default(T).
            property.Value = propertyDTO.Value ?? string.Empty;
            // With updateDefault the new value also becomes the default or collected value. For a
            // property that is not user-created, setting "30" this way and then unsetting leaves
            // "30" rather than the older default.
            if (updateDefault)
                property.DefaultOrCollectedValue = property.Value;
            _session.Database.SaveChanges();
            return property.Map<PropertyDTO>();
        }

        public PropertyDTO UnsetProperty(Guid id)
        {
            var property = Get(id);
            // User-created properties, and any with no default or collected value, have nothing to
            // fall back to, so unsetting deletes the row and returns null.
            if (property.IsUserCreated || property.DefaultOrCollectedValue == null)
            {
                _session.Database.Delete(property);
                _session.Database.SaveChanges();
                return null;
            }

            // Otherwise the row stays and its value reverts: a collected "4" that a user overrode
            // with "8" reads "4" again.
            property.Value = property.DefaultOrCollectedValue;
            _session.Database.SaveChanges();
            return property.Map<PropertyDTO>();
        }

        /// <summary>
        /// A collected value becomes the property's default, and its value too unless a user has
        /// overridden it. A collector that fails is logged and the others still run.
        /// </summary>
        public void CollectProperties(IEnumerable<PropertyCollector> collectors)
        {
            // Every stored property is loaded once and matched in memory. Properties inserted
            // earlier in this same run are matched too.
            var properties = Query().ToList();
            // Collectors that run elsewhere, or that have no plug-in, are skipped without any log
            // entry.
            foreach (var collector in collectors.Where(c => c.RunOn == PropertyCollectorRunOn.Server && c.PlugIn != null))
            {
                IList<Shared.PropertyCollectors.PlugIns.PropertyInfo> values;
                try
                {
                    // Only this plug-in call is inside the try, so an error while applying the
                    // returned values is not caught here.
                    values = collector.PlugIn.GetPropertyValues(collector.Namespace);
                }
                catch (Exception ex)
                {
                    _log.Warning("Server Properties", "The property collector '{0}' failed to collect the server properties. Details: {1}", collector.Namespace, ex.ToDetailedString());
                    continue;
                }

                foreach (var value in values)
                {
                    // A value with no namespace of its own falls under its collector's namespace.
                    var @namespace = value.Namespace ?? collector.Namespace;
                    var property = properties.FirstOrDefault(p => string.Equals(p.Namespace, @namespace, StringComparison.OrdinalIgnoreCase) &&
                                                                  string.Equals(p.Name, value.Name, StringComparison.OrdinalIgnoreCase));
                    if (property == null)
                    {
                        property = new ServerProperty { Namespace = @namespace, Name = value.Name, Value = value.Value ?? string.Empty };
                        _session.Database.Insert(property);
                        // Adding the new row to the list makes a later collector that reports the
                        // same path update this row instead of inserting a second one.
                        properties.Add(property);
                    }
                    else if (property.IsUserCreated)
                    {
                        // User-created properties are left untouched: their value, default, type,
                        // read-only flag and collector all stay as they are.
                        continue;
                    }
                    else if (property.Value == property.DefaultOrCollectedValue)
                    {
                        property.Value = value.Value ?? string.Empty;
                    }

                    // For a new property and for any property that is not user-created, the
                    // default, element type, read-only flag and owning collector all come from the
                    // latest collection.
                    property.DefaultOrCollectedValue = value.Value ?? string.Empty;
                    property.ElementType = value.Type;
                    property.ReadOnly = value.ReadOnly;
                    property.CollectorId = collector.Id;
                }
            }
            // A single save at the end writes the inserts and updates of every collector together;
            // nothing is saved per collector.
            _session.Database.SaveChanges();
        }

        private IQueryable<ServerProperty> Query()
        {
            return _session.Database.Query<ServerProperty>(false);
        }

        private ServerProperty Get(Guid id)
        {
            // An unknown id throws instead of returning null, so callers of Get never see null.
            return _session.Database.Get<ServerProperty>(id) ?? throw new ResourceNotFoundException("server property", "id", id);
        }

        private ServerProperty Find(string @namespace, string name)
        {
            // A null part finds nothing. SetProperty then takes the new-property path and rejects
            // the missing part with a ValidationException.
            if (@namespace == null || name == null)
                return null;
            // Both sides are lowered so the query itself compares namespace and name ignoring
            // case.
            var lowerNamespace = @namespace.ToLower();
            var lowerName = name.ToLower();
            return Query().FirstOrDefault(p => p.Namespace.ToLower() == lowerNamespace && p.Name.ToLower() == lowerName);
        }
    }
}
