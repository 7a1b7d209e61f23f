/*
 * Presents one build configuration to the query descriptor system, exposing a single member, Name.
 * Every constructor that takes an argument stores a ConfigurationDTO; a Configuration entity is
 * mapped to its DTO first. When no configuration is held, Name resolves to an empty text and
 * GetValue returns null.
 */
using System;
using System.Collections.Generic;
using Continua.Querying.Descriptors;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared;

namespace Continua.Modules.Builds.Querying
{
    public class ConfigurationDescriptor :
        Descriptor
    {
        private ConfigurationDTO _configuration = null;

        /// <summary>
        /// Leaves _configuration null, so Name becomes "" and GetValue returns null.
        /// </summary>
        public ConfigurationDescriptor()
        { }

        public ConfigurationDescriptor(Configuration configuration)
            : this(Mapping<Configuration, ConfigurationDTO>.Map(configuration))
        { }

        public ConfigurationDescriptor(ConfigurationDTO configuration)
        {
            _configuration = configuration;
        }

        public override bool TryGetMember(string name,
            out IDescriptor descriptor)
        {
            // Lower-casing makes the lookup case-insensitive, so "NAME" and "name" both match the
            // "name" case.
            string lowerCaseName = name.ToLower();
            switch (lowerCaseName)
            {
                case "name":
                    descriptor = new TextDescriptor( _configuration == null ? "" : _configuration.Name );
                    break;
                // Any other member name fails, with descriptor set to null.
                default:
                    descriptor = null; return false;

            }
            return true;
        }

        public override object GetValue()
        {
            if (_configuration == null)
            {
                return null;
            }
            return _configuration.Name;
        }

        public override IEnumerable<string> GetMemberNames()
        {
            // Lists the same single member that TryGetMember accepts, in display casing.
            return new string[] { "Name" };
        }
    }
}
