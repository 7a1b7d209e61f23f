/*
 * Keys for ordering files; Default comes first, so it has the value zero.
 */
namespace Continua.Stepping.Actions
{
    public enum FileOrder
    {
        Default,
        Created,
        Modified,
        Name,
        Path
    }
}
