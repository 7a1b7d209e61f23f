/*
 * Describes a security role as the "Role" data contract: its identity, a list of dotted permission
 * strings, and flags for system-defined, editable and deletable. PermissionsString turns those
 * strings into one grouped, sorted summary, and Clone makes a copy without identity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Continua.DTO;
using Continua.Shared.Extensions;

namespace Continua.Common.Services.DataTransferObjects
{
    [DataContract( Name="Role" )]
    public class RoleDTO : DataTransferObject
    {
        public RoleDTO()
        {
            Permissions = new List < string >();
        }
        /// <summary>
        /// This constructor and the one chained to it start with an empty Permissions list.
        /// </summary>
        public RoleDTO( Guid id ) 
        {
            Id = id;
            Permissions = new List < string >();
        }

        public RoleDTO(Guid roleId, string name, string description)
            : this( roleId )
        {
            Name = name;
            Description = description;
        }

        [DataMember( Order = 1 )]
        public Guid Id { get; set; }
        
        [DataMember( Order = 2 )]
        public string Name { get; set; }
        
        [DataMember( Order = 3 )]
        public string Description { get; set; }
        
        [DataMember( Order = 4 )]
        public IList< string > Permissions { get; set; }

        [DataMember( Order = 5 )]
        public bool IsSystemDefined { get; set; }

        [DataMember( Order = 6 )]
        public bool IsEditable { get; set; }

        [DataMember( Order = 7 )]
        public bool IsDeletable { get; set; }

        public string PermissionsString
        {
            get
            {
                var groupedPermissions = new List < string >();

                // Each permission is split on '.', grouped by its first segment, and the groups
                // are ordered by that segment; segments after the second are ignored.
                foreach ( var group in Permissions.Select( x => x.Split( '.' ) ).GroupBy( x => x[0] ).OrderBy( x => x.Key ) )
                {
                    var permissionType = group.Key;

                    // A permission with no dot adds only its group name, so "Admin" alone yields
                    // "Admin", while "Project.Edit" and "Project.View" yield "Project (…, …)" with
                    // each second segment passed through DeCamelCase and the results sorted.
                    var permissionAssignments = from x in @group
                                                where x.Length > 1
                                                select x[1].DeCamelCase();

                    var assigns = permissionAssignments.OrderBy( x => x );
                    
                    var individualPermissions = permissionType;

                    if ( assigns.Any() )
                    {
                        individualPermissions += " (" + string.Join( ", ", assigns ) + ")";
                    }

                    groupedPermissions.Add( individualPermissions );
                }

                if ( groupedPermissions.Count > 0 )
                {
                    return string.Join( ", ", groupedPermissions );    
                }

                // With no permissions the text is empty rather than null.
                return string.Empty;
            }
        }

        public override object Clone()
        {
            // The copy has Guid.Empty as Id and reuses this role's Permissions list instance, so
            // adding to one role's list changes the other's.
            return new RoleDTO(Guid.Empty, Name, Description) { Permissions = Permissions };
        }
    }
}
