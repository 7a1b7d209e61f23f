/*
 * Declares a WCF service contract whose two operations return plug-in descriptions, each scoped by
 * a configuration id.
 */
namespace Continua.Modules.Builds.Common.Services.Contracts
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;
    using Continua.API.PlugIns;
    using Continua.Common.Services.Faults;

    /// <summary>
    ///     The contract interface for trigger services
    /// </summary>
    [ServiceContract]
    [ContinuaFaults]
    public interface ITriggerService
    {
        /// <summary>
        /// Returns a list of plug-in descriptions for the given configuration.
        /// </summary>
        [OperationContract]
        IList<PlugInDescription> GetPlugIns(Guid configId);

        /// <summary>
        /// Returns one plug-in description, selected by name within that configuration.
        /// </summary>
        [OperationContract]
        PlugInDescription GetPlugInByName(Guid configId, string name);
    }
}
