using System.Collections.Generic;
using System.Linq;

namespace Continua.Web.Builds
{
    /// <summary>
    /// Adds the tags the user entered to the build's tags.
    /// </summary>
    public class GridResultCheckBuildsTagsAfterAttribute : GridResultBuildTagsAfterAttribute
    {
        protected override IEnumerable<string> NewTags(IList<string> savedTags, IList<string> changedTags)
        {
            return savedTags.Union(changedTags);
        }
    }
}
