using System.Configuration;
using Continua.Shared;

namespace Continua.Web
{
    /// <summary>
    /// Settings of the web pages, from the appSettings of the site's configuration file.
    /// </summary>
    public static class Config
    {
        public static class BuildDTO
        {
            /// <summary>
            /// How many changesets the build page shows before it loads more as it scrolls:
            /// "BuildDTO.IncrementalCheckinThreshold", else the default page size.
            /// </summary>
            public static int IncrementalCheckinThreshold =>
                int.TryParse(ConfigurationManager.AppSettings["BuildDTO.IncrementalCheckinThreshold"], out var threshold) ? threshold : Paging.Default.PageSize;
        }
    }
}
