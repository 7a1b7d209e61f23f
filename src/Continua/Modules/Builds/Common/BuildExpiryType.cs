/*
 * Selects days, weeks or months as the unit of a build expiry period.
 */
namespace Continua.Modules.Builds.Common
{
  public enum BuildExpiryType
  {
    Days,
    Weeks,
    Months
  }
}
