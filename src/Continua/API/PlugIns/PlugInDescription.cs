/*
 * Serializable description of one plug-in type: its type name, category, name and text, the order
 * of its property groups, its property and category descriptions, a help URL, keywords and flags.
 * The parameterless constructor starts with empty lists, while the full constructor stores the
 * lists it receives as they are. ToString joins the name and the type name.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Continua.API.PlugIns
{
    [DataContract]
    public class PlugInDescription
    {
        public PlugInDescription()
        {
            GroupOrder = new List<PlugInGroupOrder>();
            Properties = new List<PlugInPropertyDescription>();
            CategoryDescriptions = new List<PlugInCategoryDescription>();
        }

        /// <summary>
        /// DefaultInstanceName, Order, Tag and DefaultTabName are not parameters here, so they keep
        /// their defaults until set afterwards.
        /// </summary>
        public PlugInDescription(string typeName, string category, string name, string description,
            IList<PlugInGroupOrder> groupOrder, IList<PlugInPropertyDescription> properties,
            IList<PlugInCategoryDescription> categoryDescriptions, bool deprecated, bool isPremium, bool nonEditable, string helpUrl, string[] keywords, string deprecatedDescription)
        {
            TypeName = typeName;
            Category = category;
            Name = name;
            Description = description;
            // The lists are assigned directly, not copied: a null argument leaves the property
            // null, and later changes to the caller's list show up here.
            GroupOrder = groupOrder;
            CategoryDescriptions = categoryDescriptions;
            HelpUrl = helpUrl;
            Properties = properties;
            Deprecated = deprecated;
            NonEditable = nonEditable;
            IsPremium = isPremium;
            Keywords = keywords;
            DeprecatedDescription = deprecatedDescription;
        }

        [DataMember(Order = 1)]
        public string TypeName { get; private set; }
        [DataMember(Order = 2)]
        public string Category { get; private set; }
        [DataMember(Order = 3)]
        public string Name { get; private set; }
        [DataMember(Order = 4)]
        public string Description { get; private set; }
        [DataMember(Order = 5)]
        public string DefaultInstanceName { get; set; }
        [DataMember(Order = 6)]
        public int Order { get; set; }
        [DataMember(Order = 7)]
        public int Tag { get; set; }
        [DataMember(Order = 8)]
        public IList<PlugInGroupOrder> GroupOrder { get; set; }
        /// <summary>
        /// Properties and CategoryDescriptions can be replaced only by a constructor or by
        /// deserialization, but their contents can still be changed through the list.
        /// </summary>
        [DataMember(Order = 9)]
        public IList<PlugInPropertyDescription> Properties { get; private set; }
        [DataMember(Order = 10)]
        public string HelpUrl { get; set; }
        [DataMember(Order = 11)]
        public bool Deprecated { get; set; }
        [DataMember(Order = 12)]
        public IList<PlugInCategoryDescription> CategoryDescriptions { get; private set; }
        [DataMember(Order = 13)]
        public bool NonEditable { get; set; }
        [DataMember(Order = 14)]
        public bool IsPremium { get; set; }
        /// <summary>
        /// Private setter; only the constructor and deserialization set it.
        /// </summary>
        [DataMember(Order = 15)]
        public string[] Keywords { get; private set; }
        [DataMember(Order = 16)]
        public string DefaultTabName { get; set; }
        [DataMember(Order = 17)]
        public string DeprecatedDescription { get; set; }

        /// <summary>
        /// For example, Name "Build" with TypeName "BuildAction" gives "Build: BuildAction".
        /// </summary>
        public override string ToString()
        {
            return Name + ": " + TypeName;
        }
    }
}
