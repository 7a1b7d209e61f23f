/*
 * Lists the user fields a trigger filter can match on.
 */
namespace Continua.Modules.Builds.Triggers.PlugIns;

public enum UserTriggerFilteringFields
{
    RepositoryUsername,
    MappedUserUsername,
    MappedUserFullName
}
