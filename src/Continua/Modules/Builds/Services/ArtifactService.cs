/*
 * Exposes read access to a build's artifacts. The build is loaded through the build manager, and
 * artifact records come from the artifact manager and are mapped to ArtifactDTO objects. For a
 * single artifact, the DTO is also filled with its full UNC path, the matching local path and,
 * when the file can be found, its size. Both methods handle errors the same way: unexpected
 * exceptions are logged with the request ids, and every exception is rethrown after conversion by
 * AsFault.
 */
using System;
using System.IO;
using Continua.Membership;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Logging;
using Continua.Shared.Messaging;
using Continua.Shared.Utils;
using Continua.Services;
using Continua.Shared;
using Continua.Core.EntityInterfaces;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.StateMachine;
using Continua.Variables;

namespace Continua.Modules.Builds.Services
{
    public class ArtifactService : ServiceBase, IArtifactService
    {
        private readonly IArtifactManager _artifactManager;
        private readonly IBuildManager _buildManager;
        private readonly ILogger _log;

        public ArtifactService(ISession session, IAuthorizationManager authorizationManager, IArtifactManager artifactManager, IBuildManager buildManager, ILogger log)
            : base(session, authorizationManager)
        {
            _artifactManager = artifactManager;
            _buildManager = buildManager;
            _log = log;
        }

        /// <summary>
        /// Returns one page of the build's artifacts, converted by MapTo. The paging argument goes
        /// unchanged to the artifact manager.
        /// </summary>
        public PageableEnumeration<ArtifactDTO> GetArtifactsForBuild(int buildId, Paging paging)
        {
            try
            {
                var build = _buildManager.GetBuildById(buildId, true, true);

                return _artifactManager.GetArtifacts(build, paging).MapTo<ArtifactDTO>();
            }
            catch (Exception ex)
            {
                // A ContinuaExpectedException is not logged as an error, but like any other
                // exception it is still rethrown through AsFault.
                if (!(ex is ContinuaExpectedException))
                    _log.Error("Artifact Service", "An error occurred while getting artifacts for build with id {0}. Details: {1}", buildId, ex.ToDetailedString());

                throw ex.AsFault();
            }
        }

        public ArtifactDTO GetArtifact(int buildId, Guid artifactId)
        {
            try
            {
                var build = _buildManager.GetBuildById(buildId, true, true);

                // The check runs against the build's configuration, which comes from the base
                // class's authorization manager. A caller lacking Builds.ViewArtifacts there gets
                // an exception before any artifact is read.
                _authorizationManager.EnsureHasAllPermissions(build.Configuration, "Builds.ViewArtifacts");

                var artifact = _artifactManager.GetArtifact(buildId,  artifactId);

                var artifactDto = new ArtifactDTO();

                // An empty artifact id yields a blank ArtifactDTO instead of a mapped one, even
                // though the artifact manager lookup above has already run.
                if(artifactId != Guid.Empty)
                {
                    artifactDto = Mapping<Artifact, ArtifactDTO>.Map(artifact);
                    // The UNC path joins the workspace's UNC location, the artifact's relative
                    // path and its file name. The local path is then derived from that UNC path.
                    artifactDto.UncFullPath = PathUtilities.Combine(build.Workspace.UncLocation, artifact.RelativePath, artifact.FileName);
                    artifactDto.LocalFullPath = FileUtilities.GetLocalPathFromUNC(artifactDto.UncFullPath, _log);

                    var uncArtifactFile = new FileInfo(artifactDto.UncFullPath);

                    // FileSize keeps its default value when no file is found at the UNC path.
                    if (uncArtifactFile.Exists)
                        artifactDto.FileSize = uncArtifactFile.Length;
                }

                return artifactDto;
            }
            catch (Exception ex)
            {
                if(!(ex is ContinuaExpectedException))
                    _log.Error("Artifact Service", "An error occurred while getting artifact with id {0} for build with id {1}. Details: {2}", artifactId, buildId, ex.ToDetailedString());
                
                throw ex.AsFault();
            }
        }
    }
}
