using System.Security.AccessControl;

namespace Continua.Modules.Builds.Common
{
    // ReSharper disable InconsistentNaming
    public enum RepositoryAction
    {
        /// <summary>
        /// Unknown is the default of 0, so an unset value reads as Unknown.
        /// </summary>
        Unknown,
        Added,
        Deleted,
        Modified,
        Moved
    }
    // ReSharper restore InconsistentNaming
}
