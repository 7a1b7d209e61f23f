/*
 * Lists the stages and end states of a synchronisation run. Each value carries a StringValue
 * attribute holding its readable label. The numeric values follow declaration order, starting at
 * NotRun = 0.
 */
using Continua.Shared.Utils;

namespace Continua.Common.Membership
{
    public enum ProgressStatus {
        [StringValue("Synchronisation not run")]
		NotRun,
        [StringValue("Synchronisation starting")]
		Starting,
        [StringValue("Synchronisation started")]
		Started,
        [StringValue("Retrieving groups and users")]
		Retrieving,
        [StringValue("Retrieving administrator")]
		RetrievingAdmin,
        [StringValue("Updating groups")]
		UpdatingGroups,
        [StringValue("Saving changes")]
		SavingChanges,
        [StringValue("Updating group membership")]
		UpdatingMembership,
        [StringValue("Synchronisation complete")]
		Complete,
        [StringValue("Synchronisation error")]
		Error,
        [StringValue("Synchronisation disabled")]
		Disabled
	}
}
