using System;

namespace Continua.Membership
{
    /// <summary>
    /// Describes a permission constant of a PermissionSet: its display name, the permissions it
    /// includes (comma separated, "Category.*" for a whole category) and its display order.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class PermissionInfoAttribute : Attribute
    {
        public PermissionInfoAttribute(string displayName)
        {
            DisplayName = displayName;
        }

        public string DisplayName { get; }

        public string Description { get; set; }

        public string Includes { get; set; }

        public int Order { get; set; }
    }
}
