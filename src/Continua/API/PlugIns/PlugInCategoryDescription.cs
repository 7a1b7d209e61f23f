/*
 * Serializable name-and-description pair for a plug-in category; the parameterless constructor
 * leaves both null for deserialization to fill.
 */
using System.Runtime.Serialization;

namespace Continua.API.PlugIns
{
    [DataContract]
    public class PlugInCategoryDescription
    {
        public PlugInCategoryDescription()
        {
        }

        [DataMember(Order = 1)]
        public string CategoryName { get; set; }
        [DataMember(Order = 2)]
        public string CategoryDescription { get; set; }

        public PlugInCategoryDescription(string name, string description)
        {
            CategoryName = name;
            CategoryDescription = description;
        }
    }
}
