/*
 * Three Ant output levels, numbered zero to two in declaration order.
 */
namespace Continua.Modules.Builds.Actions {
    public enum AntVerbosity {
        Quiet,
        Normal,
        Verbose
    }
}
