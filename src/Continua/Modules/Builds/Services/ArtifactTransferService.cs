/*
 * Opens a build artifact's file as a read-only stream for transfer. It loads the build and checks
 * the Builds.ViewArtifacts permission on the build's configuration. It then finds the artifact in
 * the build's own Artifacts collection and opens the file under the workspace's local location.
 * Errors are logged and rethrown through AsFault, as in the other build services.
 */
using System;
using System.IO;
using Continua.Membership;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Shared.Logging;
using File = Alphaleonis.Win32.Filesystem.File;
using System.Linq;
using Continua.Services;
using Continua.Core.EntityInterfaces;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.Services
{
    internal class ArtifactTransferService : ServiceBase, IArtifactTransferService
    {

        private readonly IBuildManager _buildManager;
        private readonly ILogger _log;

        public ArtifactTransferService(ISession session, IAuthorizationManager authorizationManager, IBuildManager buildManager, ILogger log)
            : base(session, authorizationManager)
        {
            _buildManager = buildManager;
            _log = log;
        }

        public Stream GetArtifactFile(int buildId, Guid artifactId)
        {
            try
            {
                // This stays null, and null is returned, when the id is empty, when the build has
                // no artifact with that id, or when no file exists at the resolved path. Callers
                // must handle a null stream.
                FileStream fileStream = null;

                var build = _buildManager.GetBuildById(buildId, true, true);

                _authorizationManager.EnsureHasAllPermissions(build.Configuration, "Builds.ViewArtifacts");

                var artifact = build.Artifacts.FirstOrDefault(x => x.Id == artifactId);

                if (artifactId != Guid.Empty && artifact != null)
                {
                    // Unlike ArtifactService, this path is built from the workspace's local
                    // location, not its UNC location.
                    var path = PathUtilities.Combine(build.Workspace.LocalLocation, artifact.RelativePath, artifact.FileName);

                    if (File.Exists(path))
                    {
                        // FileShare.Read lets other readers open the file at the same time, but
                        // opens for writing fail while this stream is open. The caller owns the
                        // returned stream and must dispose it to release the file.
                        fileStream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                    }
                }


                return fileStream;
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                    _log.Error("Artifact Transfer Service", "An error occurred while getting file stream for artifact with id {0} for build with id {1}. Details: {2}", artifactId, buildId, ex.ToDetailedString());

                throw ex.AsFault();
            }
        }
    }
}
