/*
 * Skip reasons numbered from one, so zero matches no named member.
 */
namespace Continua.Modules.Builds.Actions {
    public enum OpenCoverSkippedType {
        File = 1,
        Filter,
        Attribute,
        MissingPdb,
    }
}
