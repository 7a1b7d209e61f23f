/*
 * Tag information states with explicit values; Estimated is zero and the default.
 */
namespace Continua.Modules.Builds.Enums
{
    public enum TagInfoType
    {
        Estimated = 0,
        Correct = 1,
        Incorrect = -2,
        None = -1,
        GitLabMergeRequest = 2
    }
}
