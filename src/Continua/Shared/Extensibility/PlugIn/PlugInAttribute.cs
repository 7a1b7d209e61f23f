using System;


namespace Continua.Shared.Extensibility.PlugIn
{
    /// <summary>
    /// Identifies a plugin type, so that the plugin manager can better discover and create
    /// instances of it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class PlugInAttribute : Attribute
    {
        /// <summary>
        /// Used to identify important information about a plugin.
        /// </summary>
        /// <param name="category">The category that the plugin falls into.</param>
        /// <param name="name">The name of the plugin.</param>
        /// <param name="description">The description of the plugin.</param>
        public PlugInAttribute(string category, string name, string description) : this(category, name)
        {
            // The shorter constructor runs first and sets Category, Name and Order, so only
            // Description is added here.
            Description = description;
        }


        /// <summary>
        /// Used to identify important information about a plugin.
        /// </summary>
        /// <param name="category">The category that the plugin falls into.</param>
        /// <param name="name">The name of the plugin.</param>
        /// <param name="description">The description of the plugin.</param>
        /// <param name="aliases">A set of aliases to use when find the plugin.</param>
        public PlugInAttribute(string category, string name, string description, string aliases)
            : this(category, name, description)
        {
            // All the aliases are kept in one string, and nothing here splits them into a list.
            Aliases = aliases;
        }


        /// <summary>
        /// Used to identify important information about a plugin.
        /// </summary>
        /// <param name="category">The category that the plugin falls into.</param>
        /// <param name="name">The name of the plugin.</param>
        public PlugInAttribute(string category, string name)
        {
            // Category and Name have private setters, so they can only be given through these
            // constructors.
            Category = category;
            Name = name;
            // int.MaxValue marks "no order given", so such plug-ins fall after any plug-in with an
            // explicit Order when sorted ascending.
            Order = int.MaxValue; // use this constant to denote default
        }


        /// <summary>
        /// Gets the category that the plugin falls into.
        /// </summary>
        public string Category { get; private set; }

        /// <summary>
        /// Gets or sets the order in which to display the plugin in the UI.
        /// </summary>
        public int Order { get; set; }

        /// <summary>
        /// Gets the name of the plugin.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the description of the plugin.
        /// </summary>
        public string Description { get; private set; }

        /// <summary>
        /// Gets or sets the name of the default instance for the class.
        /// </summary>
        public string DefaultInstanceName { get; set; }        

        /// <summary>
        /// Gets or sets the key used to look up the URL to the help for the plugin.
        /// </summary>
        public string HelpUrlKey { get; set; }

        /// <summary>
        /// Gets or sets the resource page that contains the help URL key. If none is specified,
        /// Resources will be used.
        /// </summary>
        public string HelpUrlResource { get; set; }

        /// <summary>
        /// Alternate names for the plugin; offered to make it easier to find.
        /// </summary>
        public string Aliases { get; set; }

        /// <summary>
        /// Allows you to specify which tab on the configuration page this instance will show up in
        /// </summary>
        public string DefaultTabName { get; set; }
    }
}
