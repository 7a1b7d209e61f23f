/*
 * Base for built-in collectors with no user settings; subclasses fix their namespace, run targets
 * and per-target GUID, and XmlInclude lets XML serialization of this type carry the three listed
 * subclasses.
 */
using System;
using System.Xml.Serialization;
using Continua.API.PlugIns;

namespace Continua.Shared.PropertyCollectors.PlugIns
{
    [Serializable]
    [XmlInclude(typeof(EnvironmentVariablesPlugIn))]
    [XmlInclude(typeof(OperatingSystemPlugin))]
    [XmlInclude(typeof(LocalDataFolderDetailsPlugin))]
    public abstract class NonEditablePropertyCollectorPlugin : PropertyCollectorPlugIn
    {
        public abstract string Namespace { get; }
        public abstract bool RunOnAgent { get; }
        public abstract bool RunOnServer { get; }
        public abstract Guid UniqueCollectorId(bool forAgent);
    }
}
