using System.Collections.Generic;
using System.Linq;

namespace Continua.Web.Builds
{
    /// <summary>
    /// Removes the tags the user picked from the build's tags.
    /// </summary>
    public class GridResultRemoveBuildTagAfterAttribute : GridResultBuildTagsAfterAttribute
    {
        protected override IEnumerable<string> NewTags(IList<string> savedTags, IList<string> changedTags)
        {
            return savedTags.Except(changedTags);
        }
    }
}
