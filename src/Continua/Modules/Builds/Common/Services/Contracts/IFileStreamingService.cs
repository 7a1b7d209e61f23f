using Continua.Common.Services.Faults;
using System.IO;
using System.ServiceModel;

namespace Continua.Modules.Builds.Common.Services.Contracts
{
    /// <summary>
    /// Main service contract for core file operations.
    /// </summary>
    [ServiceContract]
    [ContinuaFaults]
    public interface IFileStreamingService
    {
        /// <summary>
        /// Gets the stream corresponding to a build log file
        /// </summary>
        /// <param name="buildId">The build id.</param>
        /// <param name="filePath">The path of the zipped file to get a stream of from the log file.</param>
        /// <returns>An open stream at the content in the build's log file that is referred to in the parameters.</returns>
        [OperationContract]
        Stream GetLogFileStream(int buildId, string filePath);
    }
}
