using System.Collections.Generic;
using Continua.Shared.Utils;
using Rebex.IO;

namespace Continua.Modules.Builds.Actions.Deployment.FileTransfer
{
    /// <summary>
    /// The files under the source folder that match the action's patterns; the matcher keeps the
    /// per-pattern log when asked to.
    /// </summary>
    public class ContinuaRebexFileSet : FileSet
    {
        private readonly string[] _patterns;

        public ContinuaRebexFileSet(string basePath, bool logFiles, string[] patterns) : base(basePath)
        {
            _patterns = patterns;
            FileMatcher = new FileMatcher(logFiles);
        }

        public FileMatcher FileMatcher { get; }

        public override IEnumerable<string> GetLocalFiles()
        {
            return FileMatcher.GetMatches(_patterns, null, BasePath);
        }
    }
}
