using System;
using System.Collections.Generic;
using Continua.Shared.PropertyCollectors.DTO;

namespace Continua.Properties
{
    /// <summary>
    /// Reads the server's own stored properties (settings), each a value under a namespace and name.
    /// </summary>
    public interface IServerPropertyManager
    {
        string GetPropertyValue(string @namespace, string name);

        T GetPropertyValue<T>(string @namespace, string name);

        PropertyDTO GetProperty(string @namespace, string name, bool throwIfMissing);

        IList<PropertyDTO> GetProperties();

        /// <summary>
        /// The properties keyed "Namespace.Name"; a null namespace gives all of them.
        /// </summary>
        IDictionary<string, string> GetPropertiesAsDictionary(string @namespace);

        PropertyDTO GetPropertyById(Guid id);

        /// <summary>
        /// Stores the value of the property with the DTO's id, or of a new one under the DTO's
        /// namespace and name; updateDefault makes the value the property's default too.
        /// </summary>
        PropertyDTO SetProperty(PropertyDTO propertyDTO, bool updateDefault);

        /// <summary>
        /// Deletes a property a user made (null back), otherwise sets it back to its default or
        /// collected value.
        /// </summary>
        PropertyDTO UnsetProperty(Guid id);

        /// <summary>
        /// Stores the values that the collectors running on the server collect.
        /// </summary>
        void CollectProperties(IEnumerable<PropertyCollector> collectors);
    }
}
