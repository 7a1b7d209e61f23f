namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// Where an imported JUnit test gets its assembly name from.
    /// </summary>
    public enum JUnitAssemblyMapping
    {
        UsePackageAttributeOnTestSuite,
        UseFileName,
        UseSpecificValue
    }

    /// <summary>
    /// Mocha --ui (lower-cased name).
    /// </summary>
    public enum MochaUserInterface
    {
        Bdd,
        Tdd,
        Qunit,
        Exports,
        Require
    }
}
