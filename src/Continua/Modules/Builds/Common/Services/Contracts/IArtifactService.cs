/*
 * WCF contract for reading build artifact records: a paged list for one build, or a single
 * artifact by build id and artifact Guid.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Activation;
using Continua.Common.Services.Faults;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared;

namespace Continua.Modules.Builds.Common.Services.Contracts
{
    [ServiceContract]
    [ContinuaFaults]
    public interface IArtifactService
    {
        [OperationContract]
        PageableEnumeration<ArtifactDTO> GetArtifactsForBuild(int buildId, Paging paging);

        [OperationContract]
        ArtifactDTO GetArtifact(int buildId, Guid artifactId);
    }
}
