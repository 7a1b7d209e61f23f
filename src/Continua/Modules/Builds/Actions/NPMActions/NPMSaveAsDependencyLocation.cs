namespace Continua.Modules.Builds.Actions.NPMActions
{
    /// <summary>
    /// Which package.json section an installed package is saved in: --save-prod, --save-dev or
    /// --save-optional.
    /// </summary>
    public enum NPMSaveAsDependencyLocation
    {
        SaveInDependencies,
        SaveInDevDependencies,
        SaveInOptionalDependencies
    }
}
