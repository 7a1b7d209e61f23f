/*
 * Serializable pair of a property group name and its order number, holding the same two values as
 * PlugInGroupOrderAttribute but without its half-width flag.
 */
using System.Runtime.Serialization;

namespace Continua.API.PlugIns
{
    [DataContract]
    public class PlugInGroupOrder
    {
        public PlugInGroupOrder()
        {
        }

        public PlugInGroupOrder(string name, int order)
        {
            GroupName = name;
            GroupOrder = order;
        }

        [DataMember(Order = 1)]
        public string GroupName { get; set; }
        [DataMember(Order = 2)]
        public int GroupOrder { get; set; }
    }
}
