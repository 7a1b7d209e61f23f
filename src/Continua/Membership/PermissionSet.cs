using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Continua.Shared.Extensibility;

namespace Continua.Membership
{
    /// <summary>
    /// A category of permissions: each public string constant marked with PermissionInfo is a
    /// permission, its value the permission's name ("Category.Operation").
    /// </summary>
    public abstract class PermissionSet
    {
        public abstract string Category { get; }

        /// <summary>
        /// An instance of every registered permission set.
        /// </summary>
        public static IList<PermissionSet> GetPermissionSets()
        {
            return TypeRegistry<PermissionSet>.GetTypes().Select(t => (PermissionSet)Activator.CreateInstance(t)).ToList();
        }

        /// <summary>
        /// The set's permissions in display order.
        /// </summary>
        public virtual IList<Permission> GetPermissions()
        {
            var permissions = new List<Permission>();
            foreach (var field in GetType().GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                var info = field.GetCustomAttribute<PermissionInfoAttribute>();
                if (info == null || !field.IsLiteral || field.FieldType != typeof(string))
                    continue;
                var includes = string.IsNullOrEmpty(info.Includes)
                    ? new List<string>()
                    : info.Includes.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToList();
                permissions.Add(new Permission((string)field.GetRawConstantValue(), info.DisplayName, info.Description, includes, info.Order));
            }
            return permissions.OrderBy(p => p.Order).ToList();
        }
    }

    /// <summary>
    /// One permission of a permission set.
    /// </summary>
    public class Permission
    {
        public Permission(string name, string displayName, string description, IList<string> includes, int order)
        {
            Name = name;
            DisplayName = displayName;
            Description = description;
            Includes = includes;
            Order = order;
        }

        public string Name { get; }
        public string DisplayName { get; }
        public string Description { get; }
        public IList<string> Includes { get; }
        public int Order { get; }
    }
}
