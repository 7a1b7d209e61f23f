/*
 * Contract for extracting and registering a stage's artifacts with a stepping log, and for reading
 * a build's artifacts page by page or one by id.
 */
using System;
using Continua.Shared;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds
{
    public interface IArtifactManager
    {
        void ExtractArtifacts(Stage stage, ISteppingLog logWriter);
        void AddMissingSortCodes();
        IPageableEnumeration<Artifact> GetArtifacts(Build build, Paging paging);
        void RegisterArtifacts(Stage stage, ISteppingLog logWriter);
        Artifact GetArtifact(int buildId, Guid artifactId);
    }
}
