/*
 * Folds string hash codes into one int, starting at 17 and multiplying by 31 per item, wrapping on
 * overflow.
 */
namespace Continua.Shared.Utils
{
	public static class HashCodeGenerator
    {
        public static int GetHashCode(params string[] items)
        {
            unchecked
            {
                var hash = 17;
                foreach (var item in items)
                {
                    // Null and empty items are skipped, so ("a", null) hashes the same as ("a").
                    if (!string.IsNullOrEmpty(item))
                    {
                        hash = (hash * 31) + item.GetHashCode();
                    }
                }

                return hash;
            }
        }
    }
}
