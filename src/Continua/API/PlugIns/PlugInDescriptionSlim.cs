/*
 * Serializable summary of a plug-in holding its name, category, type name, description, keywords,
 * tag and flags, all of which the full constructor sets.
 */
using System.Runtime.Serialization;

namespace Continua.API.PlugIns
{
    /// <summary>
    ///     Smaller version of PlugInDescription.
    /// </summary>
    [DataContract]
    public class PlugInDescriptionSlim
    {
        public PlugInDescriptionSlim()
        {
        }

        /// <summary>
        /// Tag is the only member with a public setter, so it alone can change after construction;
        /// the others are set here or by deserialization.
        /// </summary>
        public PlugInDescriptionSlim(string name, string category, int tag, bool deprecated, string typeName, bool isPremium, string[] keywords, string description)
        {
            Name = name;
            Category = category;
            Tag = tag;
            Deprecated = deprecated;
            TypeName = typeName;
            IsPremium = isPremium;
            Keywords = keywords;
            Description = description;
        }

        /// <summary>
        /// These Order numbers fix the serialized sequence for this contract and differ from those
        /// in PlugInDescription.
        /// </summary>
        [DataMember(Order = 1)]
        public string Name { get; private set; }
        [DataMember(Order = 2)]
        public string Category { get; private set; }
        [DataMember(Order = 3)]
        public int Tag { get; set; }
        [DataMember(Order = 4)]
        public bool Deprecated { get; private set; }
        [DataMember(Order = 5)]
        public string TypeName { get; private set; }
        [DataMember(Order = 6)]
        public bool IsPremium { get; private set; }
        [DataMember(Order = 7)]
        public string[] Keywords { get; private set; }
        [DataMember(Order = 8)]
        public string Description { get; private set; }
    }
}
