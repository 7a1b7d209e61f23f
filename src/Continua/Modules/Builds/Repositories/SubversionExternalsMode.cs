/*
 * How Subversion externals are handled; Ignore is zero and the unset default.
 */
namespace Continua.Modules.Builds.Repositories {
    public enum SubversionExternalsMode {
        Ignore,
        Checkout,
        DetectAndCheckout
    }
}
