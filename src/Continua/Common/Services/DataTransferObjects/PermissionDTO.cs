/*
 * Describes one permission by category and name, and tests whether a requested permission pattern
 * covers it. A pattern matches on the exact name ignoring case, on the bare wildcard "*", or on a
 * "Category.*" wildcard. IsAdmin picks out the administrator permission by its name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Continua.DTO;
using Continua.Shared.Extensions;

namespace Continua.Common.Services.DataTransferObjects
{
    [DataContract(Name="Permission")]
    public class PermissionDTO : DataTransferObject
    {
        public PermissionDTO()
        {
            Includes = new List<string>();
            Requires = new List<string>();
        }

        /// <summary>
        /// Includes and Requires are both filled from the same includes list.
        /// </summary>
        public PermissionDTO(string category, string name, string displayName, string description, IList<string> includes)
            : this()
        {
            Category = category;
            Name = name;
            DisplayName = displayName;
            Description = description;
            Includes.AddRange(includes);
            Requires.AddRange(includes);
        }

        [DataMember(Order = 1)]
        public string Category { get; set; }

        [DataMember(Order=2)]
        public string Name { get; set; }

        [DataMember(Order = 3)]
        public string DisplayName { get; set; }

        [DataMember(Order = 4)]
        public string Description { get; set; }

        [DataMember(Order = 5)]
        public IList<string> Includes { get; set; }

        [DataMember(Order = 6)]
        public IList<string> Requires { get; set; }

        /// <summary>
        /// Returns at the first match. An empty array gives false.
        /// </summary>
        public bool MatchesAny(string[] values)
        {
            foreach (var v in values)
            {
                if (this.Matches(v))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// If value is null, Name.Equals returns false and value.Equals then throws.
        /// </summary>
        public bool Matches(string value)
        {
            // e.g. Name == Issue.Create
            if (this.Name.Equals(value, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // e.g. value == "*".
            if (value.Equals("*"))
            {
                return true;
            }

            // Does this permission match the wildcard?
            if (!value.Contains("."))
            {
                return false;
            }

            // e.g. Issue.*
            var category = value.Split('.')[0];
            // Only the first two dot-separated parts are read. For "Issue.*", category is "Issue"
            // and operation is "*". For "Issue.Create.X", the operation is "Create", so the
            // wildcard test fails.
            var operation = value.Split('.')[1];
            // The category check is case-sensitive, unlike the name check above, so "issue.*" does
            // not match the category "Issue".
            if (this.Category.Equals(category) &&
                operation.Equals("*"))
            {
                return true;
            }

            // Any other dotted value, such as a different permission's exact name, ends here as
            // false.
            return false;
        }

        public bool IsAdmin
        {
            get
            {
                // Only this exact name, ignoring case, counts as administrator. A wildcard such as
                // "*" does not make IsAdmin true.
                return Name.Equals("Administration.Administrator", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Requires is rebuilt from Includes, so the clone does not keep any Requires entries that
        /// differ from Includes.
        /// </summary>
        public override object Clone()
        {
            return new PermissionDTO(Category, Name, DisplayName, Description, Includes);
        }
    }
}
