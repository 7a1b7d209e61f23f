/*
 * Settable commit entry made of three strings: an id, a comment and a link URL.
 */
namespace Continua.Modules.Builds.API.Common
{
    public interface ICommit
    {
        string Id { get; set; }
        string Comment { get; set; }
        string LinkUrl { get; set; }
    }
}
