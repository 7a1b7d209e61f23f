namespace Continua.Common.Membership {

	/// <summary>
	/// A permission allowed or denied by an access control list entry; a new assignment allows.
	/// </summary>
	public class PermissionAssignment {

		public PermissionAssignment() {
			AssignmentType = AssignmentType.Allow;
		}

		public PermissionAssignment(string permission, AssignmentType assignmentType) {
			Permission = permission;
			AssignmentType = assignmentType;
		}

		public virtual string Permission { get; set; }

		public virtual AssignmentType AssignmentType { get; set; }
	}

}
