/*
 * Declares a type that can present itself as a SourceFile.
 */
using Continua.Modules.Builds.Repositories.Changesets;

namespace Continua.Modules.Builds.Repositories
{
    public interface ISourceFile
    {
        SourceFile AsSourceFile { get; }
    }
}
