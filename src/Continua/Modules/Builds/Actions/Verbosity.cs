/*
 * Defines five verbosity levels, numbered zero (Quiet) to four (Diagnostic).
 */
using Continua.Modules.Builds.API.Actions;

namespace Continua.Modules.Builds.Actions
{
    public enum Verbosity
    {
        /// <summary>
        /// Value zero, so an unassigned Verbosity field reads as Quiet.
        /// </summary>
        Quiet,
        Minimal,
        Normal,
        Detailed,
        Diagnostic,
    }
}
