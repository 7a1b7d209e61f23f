using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Continua.API.PlugIns;
using Continua.Common.Expressions;
using Continua.Shared.Descriptors;
using Continua.Shared.Extensions;
using Continua.Shared.PropertyCollectors.DTO;
using Continua.Shared.Utils;

namespace Continua.Shared.PropertyCollectors.PlugIns
{
    /// <summary>
    /// Base for all collector plug-ins; the encryption hooks default to "no protected properties".
    /// </summary>
    [Serializable]
    public abstract class PropertyCollectorPlugIn : IPlugIn
    {
        /// <summary>
        /// Get the name of properties handled by this plugin
        /// </summary>
        /// <returns>Property names</returns>
        public abstract IEnumerable<String> GetPropertyNames();

        /// <summary>
        /// Get the value of all the properties handled by this plugin
        /// </summary>
        /// <param name="namespace">The namespace example: "Citrix.Version"</param>
        /// <returns>Property values</returns>
        public abstract IList<PropertyInfo> GetPropertyValues(string @namespace);

        public abstract string Description { get; }

        public abstract IHierarchicalDescriptor GetDescriptor(string @namespace);

        /// <summary>
        /// The default treats every property name as an ordinary property with no namespace.
        /// </summary>
        public virtual IList<PropertyInfo> GetPropertyTypes()
        {
            var result = new List<PropertyInfo>();
            foreach (var propertyName in GetPropertyNames())
            {
                result.Add(new PropertyInfo(propertyName, ElementType.Text));
            }
            return result;
        }

        /// <summary>
        /// Set the property value if it is protected
        /// </summary>
        /// <param name="propertyName">The name of the proprety to set</param>
        /// <param name="value">The value to set</param>
        /// <returns>True if the operation is successful</returns>
        public virtual bool SetProtectedPropertyValue(string propertyName, string value)
        {
            return false;
        }

        /// <summary>
        /// Get the masked property value if protected
        /// </summary>
        /// <param name="propertyName">The name of the property to get the value for</param>
        /// <param name="value">The encoded value</param>
        public bool GetProtectedPropertyValue(string propertyName, out string value)
        {
            string encoded;
            if (GetEncryptedPropertyValue(propertyName, out encoded))
            {
                // Callers only see a fixed mask, never the encrypted text; an empty value stays
                // empty so "unset" remains distinguishable.
                value = String.IsNullOrEmpty(encoded) ? String.Empty : "**********";
                return true;
            }
            value = null;
            return false;
        }

        public virtual bool GetEncryptedPropertyValue(string propertyName, out string value)
        {
            value = null;
            return false;
        }

        /// <summary>
        /// Get the plaintext value from an encrypted property value
        /// </summary>
        /// <param name="propertyName">The name of the proprety to get the value for</param>
        /// <param name="value">The returned value</param>
        public bool GetDecryptedPropertyValue(string propertyName, out string value)
        {
            string encoded;
            if (GetEncryptedPropertyValue(propertyName, out encoded))
            {
                if (string.IsNullOrEmpty(encoded))
                {
                    value = encoded;
                }
                else if (encoded.TryDecrypt(out var decrypted, out _))
                {
                    value = decrypted;
                }
                else
                {
                    value = encoded;
                }

                return true;
            }
            value = null;
            return false;
        }

        public virtual void Loaded(bool deserialized)
        {
        }

        public string GetDecryptedValue(string propertyName)
        {
            return null;
        }

        /// <summary>
        /// Produces one empty property per name for each runtime, named under the base namespace,
        /// e.g. "Tools" + "v4" gives "Tools.v4".
        /// </summary>
        public IList<PropertyDTO> VersionsToProperties(string baseNamespace, IEnumerable<string> runtimeVersions)
        {
            var list = new List<PropertyDTO>();
            var propertyNames = GetPropertyNames();
            foreach (var runtime in runtimeVersions)
            {
                var fullRuntime = string.IsNullOrWhiteSpace(baseNamespace) ? runtime : baseNamespace + "." + runtime;
                foreach (var propertyName in propertyNames)
                {
                    list.Add(new PropertyDTO(fullRuntime,
                                             propertyName,
                                             string.Empty,
                                             string.Empty,
                                             ElementType.Text));
                }
            }

            return list;
        }
    }

    public class PropertyInfo
    {
        public string Namespace { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public ElementType Type { get; set; }
        public bool ReadOnly { get; set; }

        public PropertyInfo(string @namespace, string name, string value, ElementType type = ElementType.Text, bool readOnly = false)
        {
            Namespace = @namespace;
            Name = name;
            Value = value;
            Type = type;
            ReadOnly = readOnly;
        }

        /// <summary>
        /// Used only to describe names and types; Namespace and Value are left null.
        /// </summary>
        public PropertyInfo(string name, ElementType type)
        {
            Name = name;
            Type = type;
        }
    }
}
