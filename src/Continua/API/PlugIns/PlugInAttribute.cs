/*
 * Class attribute, at most one per class and not inherited, that names a plug-in's category and
 * name and carries its description, aliases, help links, ordering and flags.
 */
using System;

namespace Continua.API.PlugIns
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class PlugInAttribute : Attribute
    {
        /// <summary>
        /// The constructors chain so that category and name are always set by the two-argument
        /// constructor, which also sets Order to int.MaxValue unless the Order named argument
        /// overrides it.
        /// </summary>
        public PlugInAttribute(string category, string name, string description)
            : this(category, name)
        {
            Description = description;
        }

        public PlugInAttribute(string category, string name, string description, string aliases)
            : this(category, name, description)
        {
            Aliases = aliases;
        }

        public PlugInAttribute(string category, string name)
        {
            Category = category;
            Name = name;
            Order = int.MaxValue;
        }

        public string Category { get; private set; }

        public int Order { get; set; }

        public string Name { get; private set; }

        /// <summary>
        /// Description and Aliases stay null when a shorter constructor is used.
        /// </summary>
        public string Description { get; private set; }

        public string DefaultInstanceName { get; set; }

        public string HelpUrlKey { get; set; }

        public string HelpUrlResource { get; set; }

        public string HelpUrl { get; set; }

        public string Aliases { get; set; }

        public string DefaultTabName { get; set; }

        public bool Deprecated { get; set; }

        public bool NonEditable { get; set; }
        
        public bool IsPremium { get; set; }
        
        public string Keywords { get; set; }

        public string DeprecatedDescription { get; set; }
    }
}
