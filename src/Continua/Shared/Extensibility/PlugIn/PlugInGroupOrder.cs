using System.Runtime.Serialization;


namespace Continua.Shared.Extensibility.PlugIn
{
    /// <summary>
    /// Contains the order in which groups of properties should be put in the configurator screen.
    /// </summary>
    [DataContract]
    public class PlugInGroupOrder
    {
        /// <summary>
        /// The parameterless constructor is for the data contract serializer.
        /// </summary>
        public PlugInGroupOrder()
        {
        }

        /// <summary>
        /// Gets the name of the group.
        /// </summary>
        [DataMember(Order = 1)]
        public string GroupName { get; set; }

        /// <summary>
        /// Gets the order that the group should show in the configurator screen.
        /// </summary>
        [DataMember(Order = 2)]
        public int GroupOrder { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="PlugInGroupOrder"/> class.
        /// </summary>
        /// <param name="name">The name of the group.</param>
        /// <param name="order">The order in which the group should be display in the configurator screen.</param>
        public PlugInGroupOrder(string name, int order)
        {
            // The name should match the Group text on the properties it orders.
            GroupName = name;
            GroupOrder = order;
        }
    }
}
