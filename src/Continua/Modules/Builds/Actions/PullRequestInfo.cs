/*
 * Plain data holder for a head and a base, each carrying label, ref and sha strings; @ escapes
 * allow the reserved words as names.
 */
namespace Continua.Modules.Builds.Actions
{
    public class PullRequestInfo
    {
        public RepoInfo head { get; set; }
        public RepoInfo @base { get; set; }
        public class RepoInfo
        {
            public string label { get; set; }
            public string @ref { get; set; }
            public string sha { get; set; }
        }
    }
}
