// Stand-in for EldoS SecureBlackbox (commercial): the library-wide settings its callers make. The
// SSH.NET code behind these stand-ins needs no library key, so none is taken or checked.
namespace SBUtils
{
    public static class __Global
    {
        public static void SetLicenseKey(string key)
        {
        }
    }
}
