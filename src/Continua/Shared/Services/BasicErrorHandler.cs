/*
 * Logs exceptions raised by service operations, choosing a level and message by exception type, as
 * a WCF dispatcher error handler. HandleError returns false on every path, so WCF's default
 * handling still runs. ProvideFault leaves the fault message unchanged. Nothing is logged when the
 * logger is null.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using Continua.Common.Services.Faults;
using Continua.Shared.Exceptions;
using Continua.Shared.Logging;

namespace Continua.Shared.Services
{
    public class BasicErrorHandler : IErrorHandler
    {
        public ILogger Log { get; private set; }

        public BasicErrorHandler(ILogger log)
        {
            Log = log;
        }
        

        public bool HandleError(System.Exception error)
        {
            // log the error
            if (Log != null)
            {
                // NotConfigured and Validation faults return before any logging happens.
                if (error is FaultException<NotConfiguredFault> || error is FaultException<ValidationFault>) return false;

                if (error is FaultException<ResourceMissingFault>)
                {
                    Log.Warning("Resource missing exception", error.Message);
                }
                else if (error is FaultException<ToolMissingFault>)
                {
                    Log.Warning("Tool missing exception", error.Message);
                }
                else if (error is FaultException<EmailFault>)
                {
                    Log.Warning("Email exception", error.Message);
                }
                else if (error is FaultException<SecurityFault>)
                {
                    Log.Warning("Security exception", error.Message);
                }
                else if (error is FaultException)
                {
                    // FaultException derives from CommunicationException, so typed and untyped
                    // faults must be tested before the CommunicationException branches below.
                    Log.Warning("Unhandled Fault Exception", error.ToDetailedString());
                }
                else if (error is EndpointNotFoundException)
                {
                    // EndpointNotFoundException derives from CommunicationException, so this test
                    // has to come before the general one.
                    Log.Warning("Service Communication","Endpoint Not Found error communicating with service host", error.ToDetailedString());
                }
                else if (error is CommunicationException)
                {
                    Log.Warning("Service Communication", "Error communicating with service host", error.ToDetailedString());
                }
                else
                {
                    // Only exceptions outside the CommunicationException hierarchy reach the error
                    // level.
                    Log.Error("Unhandled Service Exception", error.ToDetailedString());
                }
            }
            return false;
        }

        public void ProvideFault(System.Exception error, MessageVersion version, ref Message fault)
        {

        }
    }
}
