/*
 * Two-way flag marking an assignment as Allow or Deny; Allow is 0.
 */
namespace Continua.Common.Membership {
	public enum AssignmentType {
		Allow,
		Deny
	}
}
