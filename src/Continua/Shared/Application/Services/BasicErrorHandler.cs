/*
 * Logs exceptions from WCF service operations at a severity chosen by their type, and turns
 * exceptions that are not faults into SOAP fault messages. HandleError tests the types in order,
 * so the specific FaultException<T> cases must stay ahead of plain FaultException, and
 * EndpointNotFoundException ahead of CommunicationException, because each later type is a base of
 * the earlier ones. HandleError always returns false.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using Continua.Common.Services.Faults;
using Continua.Shared.Exceptions;
using Continua.Shared.Logging;

namespace Continua.Shared.Application.Services
{
    public class BasicErrorHandler : IErrorHandler
    {
        public ILogger Log { get; }

        public BasicErrorHandler(ILogger log)
        {
            Log = log;
        }

        public bool HandleError(Exception ex)
        {
            if (Log != null)
            {
                // NotConfigured and Validation faults return before any logging; with a null Log
                // nothing is logged at all.
                if (ex is FaultException<NotConfiguredFault> || ex is FaultException<ValidationFault>)
                {
                    // don't log these FaultExceptions
                    return false;
                }
                else if (ex.IsDatabaseUnavailable())
                {
                    // An exception that IsDatabaseUnavailable accepts is logged here at debug
                    // level even if it is also one of the fault types tested below.
                    Log.Debug("Service Operation", "Operation deferred - database unavailable: {0}", ex.Message);
                }
                else if (ex is FaultException<ResourceMissingFault> resourceException)
                {
                    Log.Information("Resource missing exception", ex.Message);
                }
                else if (ex is FaultException<DatabaseFault> databaseFaultException)
                {
                    Log.Information("Database exception", ex.Message);
                }
                else if (ex is FaultException<ToolMissingFault> toolException)
                {
                    Log.Warning("Tool missing exception", ex.Message);
                }
                else if (ex is FaultException<EmailFault> emailException)
                {
                    Log.Warning("Email exception", ex.Message);
                }
                else if (ex is FaultException<SecurityFault> securityException)
                {
                    Log.Information("Security exception", ex.ToDetailedString());
                }
                else if (ex is FaultException faultException)
                {
                    // Reached by any fault not matched above, since every FaultException<T>
                    // derives from FaultException.
                    Log.Warning("Unexpected Fault Exception", ex.ToDetailedString());
                }
                else if (ex is EndpointNotFoundException)
                {
                    // EndpointNotFoundException derives from CommunicationException, so it must be
                    // tested first to get its own message.
                    Log.Debug("Service Communication", "Endpoint Not Found error communicating with service host: {0}", ex.ToDetailedString());
                }
                else if(ex is CommunicationException)
                {
                    Log.Debug("Service Communication", "Error communicating with service host: {0}", ex.ToDetailedString());
                }
                else
                {
                    Log.Error("Unexpected Service Exception", ex.ToDetailedString());
                }
            }
            // Returning false leaves WCF's normal handling of the session and instance context in
            // place.
            return false;
        }

        public void ProvideFault(Exception ex, MessageVersion version, ref Message msg)
        {
            // Faults already carry their own fault message, so they pass through unchanged.
            if (ex is FaultException)
                return;

            Log.Debug("BasicErrorHandler", "ProvideFault called - converting Exception to FaultException.");


            var faultException = ex.AsFault();
            var messageFault = faultException.CreateMessageFault();
            // The ref parameter replaces the reply with a message built from the converted fault
            // and its action.
            msg = Message.CreateMessage(version, messageFault, faultException.Action);
        }
    }
}
