/*
 * Lists the states a repository passes through: creating, initialising, fetching, caching and
 * saving changesets, resetting, errors and uninitialising. Each member carries a
 * StringValueAttribute with display text, which can differ from the member name, as with
 * Uninitialised shown as "Not initialised".
 */
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.Repositories;

public enum RepositoryState
{
    [StringValueAttribute("Creating")]
    Creating,
    [StringValueAttribute("Not initialised")]
    Uninitialised,
    [StringValueAttribute("Initialising")]
    Initialising,
    [StringValueAttribute("Initialised")]
    Initialised,
    [StringValueAttribute("Error")]
    Errored,
    [StringValueAttribute("Error while initialising")]
    ErroredInitialising,
    [StringValueAttribute("Resetting")]
    Resetting,
    [StringValueAttribute("Waiting to reset")]
    WaitingToReset,
    [StringValueAttribute("Getting changesets")]
    GettingChangesets,
    [StringValueAttribute("Updating cache")]
    UpdatingCache,
    [StringValueAttribute("Saving changesets")]
    SavingChangesets,
    [StringValueAttribute("Changed")]
    Changed,
    [StringValueAttribute("Uninitialising")]
    Uninitialising
}
