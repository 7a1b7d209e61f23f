using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Continua.Common.Services.Faults
{
    /// <summary>
    /// This behaviour checks each operation contract and adds common Continua fault handling.
    /// </summary>
    [AttributeUsage(AttributeTargets.Interface, AllowMultiple = false, Inherited = true)]
    public class ContinuaFaultsAttribute : Attribute, IContractBehavior
    {
        // This is a single list of fault descriptions which is shared among all instances 
        //  of contract attribute. This makes initialising the Continua fault descriptions 
        //  only need to be performed once and re-used for all other operation contract.
        private static readonly List<FaultDescription> _continuaFaultDescriptions = new List<FaultDescription>();
        /// <summary>
        /// Guards the shared list, which any endpoint on any thread may read or fill.
        /// </summary>
        private static readonly object _lock = new object();

        #region IContractBehavior Members

        public void AddBindingParameters(ContractDescription contractDescription, ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) {
        }

        public void ApplyClientBehavior(ContractDescription contractDescription, ServiceEndpoint endpoint, ClientRuntime clientRuntime) {
        }

        public void ApplyDispatchBehavior(ContractDescription contractDescription, ServiceEndpoint endpoint, DispatchRuntime dispatchRuntime) {
        }

        /// <summary>
        /// Method is invoked by WCF when a new Endpoint is created. This means this method 
        /// is invoked whenever the service is started or whenever a client calls a service
        /// hosted here.
        /// </summary>
        /// <remarks>
        /// This method loops through each operation and adds the previously defined fault 
        /// descriptions. 
        /// </remarks>
        /// <param name="contractDescription">Contract which is being processed</param>
        /// <param name="endpoint">IPC endpoint</param>
        public void Validate(ContractDescription contractDescription, ServiceEndpoint endpoint) {
            // The count check and the load are separate steps, so two threads can both decide to
            // load. LoadContinuaCommonFaults re-checks under the lock so that only one fills the
            // list.
            bool needsLoading;
            lock(_lock){
                needsLoading = _continuaFaultDescriptions.Count == 0;
            }

            if(needsLoading)
                LoadContinuaCommonFaults();

            lock(_lock){
                foreach(OperationDescription operation in contractDescription.Operations) {
                    // Every operation of the contract gets every common fault.
                    foreach(FaultDescription description in _continuaFaultDescriptions){
                        if(!operation.Faults.Contains(description))
                            operation.Faults.Add(description);
                    }
                }
            }
        }

        #endregion

        private void LoadContinuaCommonFaults() {
            // The faults are built into the same assembly as ContinuaFault.
            Assembly faultAssembly = typeof(ContinuaFault).Assembly;
            if(faultAssembly == null)
                return;

            // Deferred query, run inside the lock below. It takes direct and indirect subclasses
            // of ContinuaFault, but not ContinuaFault itself.
            var faultTypes = faultAssembly.GetTypes().Where(type => type.IsSubclassOf(typeof(ContinuaFault)));

            lock(_lock) {
                if(_continuaFaultDescriptions.Count > 0)
                    return;

                foreach(var faultType in faultTypes) {
                    // The fault action name is the bare type name.
                    var description = new FaultDescription(faultType.Name) {
                        DetailType = faultType
                    };
                    _continuaFaultDescriptions.Add(description);
                }
            }
        }
    }
}
