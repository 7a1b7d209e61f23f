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
    }
}
