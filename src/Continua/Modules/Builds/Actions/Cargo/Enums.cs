namespace Continua.Modules.Builds.Actions.Cargo
{
    /// <summary>
    /// Cargo target kinds: --lib, --bins, --examples, --tests and --benches.
    /// </summary>
    public enum CargoTargetSelection
    {
        Lib,
        Bins,
        Examples,
        Tests,
        Benches
    }

    /// <summary>
    /// --message-format; Human is Cargo's default and passes none.
    /// </summary>
    public enum CargoMessageFormat
    {
        Human,
        Short,
        Json
    }
}
