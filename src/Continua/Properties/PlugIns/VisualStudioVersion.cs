/*
 * Visual Studio versions numbered from VS2002 at zero to VS2013 at six.
 */
namespace Continua.Properties.PlugIns {
    public enum VisualStudioVersion {
        VS2002,
        VS2003,
        VS2005,
        VS2008,
        VS2010,
        VS2012,
        VS2013
    }
}
