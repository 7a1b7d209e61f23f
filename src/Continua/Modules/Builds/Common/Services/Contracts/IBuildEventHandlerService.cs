/*
 * WCF contract that lists the plug-in descriptions for a configuration, or fetches one by name,
 * keyed by the configuration's Guid.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Activation;
using Continua.Common.Services.Faults;
using Continua.API.PlugIns;

namespace Continua.Modules.Builds.Common.Services.Contracts
{
    [ServiceContract]
    [ContinuaFaults]
    public interface IBuildEventHandlerService
    {
		[OperationContract]
		IList<PlugInDescription> GetPlugIns(Guid configId);

		[OperationContract]
		PlugInDescription GetPlugInByName(Guid configId, string name);
    }
}
