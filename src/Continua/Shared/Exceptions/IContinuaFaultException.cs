using System.ServiceModel;

namespace Continua.Shared.Exceptions {
    /// <summary>
    ///     An exception that knows the WCF fault sent to remote callers in its place.
    /// </summary>
    public interface IContinuaFaultException {
        FaultException AsFault();
    }
}
