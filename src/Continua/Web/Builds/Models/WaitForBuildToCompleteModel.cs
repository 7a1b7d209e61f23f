namespace Continua.Web.Builds.Models
{
    /// <summary>
    /// The progress of a build the page waits on.
    /// </summary>
    public class WaitForBuildToCompleteModel
    {
        public string BuildProgress { get; set; }
    }
}
