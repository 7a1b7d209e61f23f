/*
 * Lists tag-change trigger modes; XML serialisation writes them as the numbers 0, 1 and 2.
 */
using System.Xml.Serialization;

namespace Continua.Modules.Builds.Triggers.PlugIns;

public enum TriggerTagType
{
    [XmlEnum("0")]
    DoNotTriggerOnTagChanges,
    [XmlEnum("1")]
    TagChangesForAllTags,
    [XmlEnum("2")]
    TagChangesForTagsMatchingPattern
}
