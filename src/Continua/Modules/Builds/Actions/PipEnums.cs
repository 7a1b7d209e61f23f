namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// pip output level: Quiet, Error and Warning give -qqq, -qq and -q; Verbose gives -v.
    /// </summary>
    public enum PipVerbosity
    {
        Quiet,
        Error,
        Warning,
        Normal,
        Verbose
    }

    /// <summary>
    /// Value of --no-binary / --only-binary: :all:, :none: or a list of packages.
    /// </summary>
    public enum PipBinaryOption
    {
        Default,
        All,
        None,
        CustomList
    }

    /// <summary>
    /// pip's --exists-action: s, i, w, b or a.
    /// </summary>
    public enum PipExistsAction
    {
        Switch,
        Ignore,
        Wipe,
        Backup,
        Abort
    }

    /// <summary>
    /// --use-pep517 or --no-use-pep517; Default passes neither.
    /// </summary>
    public enum PipPep517Option
    {
        Default,
        UsePep517,
        ForceLegacyBehaviour
    }

    /// <summary>
    /// --upgrade-strategy; Default passes none.
    /// </summary>
    public enum PipUpgradeStrategy
    {
        Default,
        Eager,
        OnlyIfNeeded
    }

    /// <summary>
    /// --compile or --no-compile; Default passes neither.
    /// </summary>
    public enum PipCompileOption
    {
        Default,
        Compile,
        DoNotCompile
    }
}
