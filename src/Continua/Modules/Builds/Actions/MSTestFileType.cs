/*
 * Two kinds of MSTest input file; zero means a container or assembly.
 */
namespace Continua.Modules.Builds.Actions {
    public enum MSTestFileType {
        TestContainerOrAssembly,
        TestMetadata
    }
}
