/*
 * WCF contract that returns an artifact's file content as a Stream, addressed by build id and
 * artifact Guid.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Channels;
using Continua.Common.Services.Faults;

namespace Continua.Modules.Builds.Common.Services.Contracts
{
    [ServiceContract]
    [ContinuaFaults]
    public interface IArtifactTransferService
    {
        [OperationContract]
        Stream GetArtifactFile(int buildId, Guid artifactId);
    }
}
