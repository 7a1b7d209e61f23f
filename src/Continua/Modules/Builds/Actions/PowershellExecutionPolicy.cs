/*
 * Execution policy choices; Undefined is zero, the value of an unset field.
 */
namespace Continua.Modules.Builds.Actions {
    public enum PowershellExecutionPolicy {
        Undefined,
        Bypass,
        Unrestricted,
        RemoteSigned,
        AllSigned,
        Restricted
    }
}
