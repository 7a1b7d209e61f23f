using System.Collections.Generic;
using Continua.Modules.Builds.API.Common;
using Newtonsoft.Json;

namespace Continua.Modules.Builds.Repositories
{
    /// <summary>
    /// A branch (or tag) and the hash range git fetch reported for it. Unfinished lists are kept
    /// as JSON in the repository state between checks, the tag with its type name so it reads back.
    /// </summary>
    public class Brash
    {
        public string Branch { get; set; }

        public string HashRange { get; set; }

        [JsonProperty(TypeNameHandling = TypeNameHandling.Auto)]
        public ITagInfo Tag { get; set; }
    }

    /// <summary>
    /// A changeset found on a branch and its position in that branch's new commits.
    /// </summary>
    public class ChangesetBranchPosition
    {
        public ChangesetBranchPosition(IChangeset changeset, int position)
        {
            Changeset = changeset;
            Position = position;
        }

        public IChangeset Changeset { get; }

        public int Position { get; }
    }

    /// <summary>
    /// The stages of a Git repository's first load, kept in LastChangeSetID. NoChangesets is the
    /// value a reset leaves; the later stages are below -1 so the runner skips the cache commits of
    /// the branch heads they load; NormalLoad is 1, the first value that is not partially
    /// initialised.
    /// </summary>
    public enum GitInitialChangesetLoadStatus
    {
        Uninitialized = 0,
        NoChangesets = -1,
        GotChangesetForDefaultBranchOnly = -2,
        GotChangesetsForMainBranches = -3,
        GotChangesetsForAllBranches = -4,
        NormalLoad = 1
    }

    /// <summary>
    /// Which remote branches to list: pull request branches are those under "pr/".
    /// </summary>
    public enum GitBranchType
    {
        All,
        Branch,
        PullRequest
    }

    public enum GitAuthenticationMode
    {
        BuiltInCredentialHelper,
        None,
        EmbedUsernameAndPasswordInUrl
    }

    /// <summary>
    /// The scheme of the proxy git uses for http(s) remotes.
    /// </summary>
    public enum GitProxyType
    {
        NoProxy,
        Http,
        Https,
        Socks4,
        Socks5
    }

    /// <summary>
    /// How tag changes are handled: ignored, shown beside changesets, or also listed as changesets
    /// of their own that can trigger builds.
    /// </summary>
    public enum TagsMode
    {
        Ignore,
        Detect,
        DetectAndListAsNewChangeset
    }
}
