/*
 * Visual Studio editions for MSTest, from VS2005 at zero up to VS2012.
 */
namespace Continua.Properties.PlugIns {
    public enum MSTestVersion {
        VS2005,
        VS2008,
        VS2010,
        VS2012
    }
}
