/*
 * Keys for ordering directories: created, modified, name or path.
 */
namespace Continua.Stepping.Actions
{
    public enum DirectoryOrder
    {
        Created,
        Modified,
        Name,
        Path
    }
}
