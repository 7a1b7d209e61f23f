/*
 * Lists which branch a trigger acts on; PatternMatchedBranches is written to XML as
 * PatternMatchedBranch, and one member carries a Description.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace Continua.Modules.Builds.Triggers.PlugIns;

public enum TriggerBranchType
{
    AllBranches,
    DefaultBranch,
    [Description("Default branch mapped for configuration")]
    DefaultConfigurationMappedBranch,
    [XmlEnum("PatternMatchedBranch")]
    PatternMatchedBranches,
    TriggeringChangesetBranch
}
