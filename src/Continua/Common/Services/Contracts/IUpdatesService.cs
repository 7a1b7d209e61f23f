/*
 * Declares the WCF contract that gets update data from a URL, optionally through a proxy and with
 * a timeout, parses it and verifies signed JSON.
 */
using System.ServiceModel;
using Continua.Common.Services.Faults;

namespace Continua.Common.Services.Contracts
{
    [ServiceContract]
    [ContinuaFaults]
    public interface IUpdatesService
    {
        [OperationContract]
        string GetUpdates(string updatesUrl, string proxyAddress = null, string proxyUserName = null, string proxyPassword = null, int? timeoutInSeconds = null);

        [OperationContract]
        string ParseUpdates(string updatesJson, bool getBetaVersion);

        [OperationContract]
        string VerifyAndExtractPayload(string signedJson);
    }
}
