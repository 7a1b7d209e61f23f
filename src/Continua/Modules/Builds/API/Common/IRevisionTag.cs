/*
 * Settable pairing of a tag name with a VCS revision string.
 */
namespace Continua.Modules.Builds.API.Common
{
    public interface IRevisionTag
    {
        string Name { get; set; }
        string VCSRevision { get; set; }
    }
}
