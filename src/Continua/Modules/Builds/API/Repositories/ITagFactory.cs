/*
 * Makes a revision tag from a tag name and its revision.
 */
using Continua.Modules.Builds.API.Common;

namespace Continua.Modules.Builds.API.Repositories
{
    public interface ITagFactory
    {
        IRevisionTag CreateTag(string name, string vcsRevision);
    }
}
