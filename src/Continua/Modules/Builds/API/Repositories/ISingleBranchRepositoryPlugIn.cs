namespace Continua.Modules.Builds.API.Repositories
{
    /// <summary>
    /// A repository plug-in that is not branch aware but monitors one named branch.
    /// </summary>
    public interface ISingleBranchRepositoryPlugIn
    {
        string Branch { get; }
    }
}
