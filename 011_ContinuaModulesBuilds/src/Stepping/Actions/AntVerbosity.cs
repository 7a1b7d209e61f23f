namespace Continua.Modules.Builds.Stepping.Actions {
    /// <summary>
    /// How much output Ant logs.
    /// </summary>
    public enum AntVerbosity {
        Quiet,
        Normal,
        Verbose
    }
}
