using System;


namespace Continua.Shared.Extensibility.PlugIn
{
    /// <summary>
    /// Describes the order in which a group should be displayed in the UI.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class PlugInGroupOrderAttribute : Attribute
    {
        /// <summary>
        /// Gets or sets the name of the group.
        /// </summary>
        public string GroupName { get; set; }

        /// <summary>
        /// Gets or sets the order in which the group should be displayed in the UI.
        /// </summary>
        public int GroupOrder { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="PlugInGroupOrderAttribute"/> class.
        /// </summary>
        /// <param name="name">The group name.</param>
        /// <param name="order">The order in which the group should be displayed in the UI.</param>
        public PlugInGroupOrderAttribute(string name, int order)
        {
            // Several of these may sit on one plug-in class, one for each group. A lower order
            // presumably comes first.
            GroupName = name;
            GroupOrder = order;
        }
    }
}
