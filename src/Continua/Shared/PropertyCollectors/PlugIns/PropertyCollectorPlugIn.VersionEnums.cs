/*
 * Version numbering schemes, and whether a version refers to the file or the product.
 */
using Continua.Plugins.DTO;

namespace Continua.Shared.PropertyCollectors.PlugIns
{
    public enum VersionScheme
    {
        Win32,
        Managed,
        Custom
    }

    public enum VersionType
    {
        File,
        Product
    }
}
