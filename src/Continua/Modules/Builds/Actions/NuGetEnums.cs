using System.ComponentModel;

namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// nuget.exe -Verbosity (lower-cased name).
    /// </summary>
    public enum NuGetVerbosity
    {
        Normal,
        Quiet,
        Detailed
    }

    /// <summary>
    /// The nuget.exe version the command line is built for; the description is the version the
    /// switches are checked against, and Latest allows them all.
    /// </summary>
    public enum NuGetCommandLineVersion
    {
        Latest,
        [Description("6.0")] Version60,
        [Description("5.11")] Version511,
        [Description("5.8")] Version58,
        [Description("5.4")] Version54,
        [Description("5.2")] Version52,
        [Description("5.0")] Version50,
        [Description("4.9")] Version49,
        [Description("4.7")] Version47,
        [Description("4.6")] Version46,
        [Description("4.4")] Version44,
        [Description("4.3")] Version43,
        [Description("4.1")] Version41,
        [Description("4.0")] Version40,
        [Description("3.5")] Version35,
        [Description("3.4")] Version34,
        [Description("3.3")] Version33,
        [Description("3.2")] Version32,
        [Description("2.8")] Version28
    }

    /// <summary>
    /// -PackageSaveMode: the lower-cased description is passed; None passes nothing.
    /// </summary>
    public enum NuGetPackageSaveMode
    {
        None,
        [Description("nuspec")] Nuspec,
        [Description("nupkg")] Nupkg,
        [Description("nuspec;nupkg")] NuspecAndNupkg
    }

    /// <summary>
    /// -DependencyVersion; Lowest is nuget.exe's default and is not passed.
    /// </summary>
    public enum NuGetDependencyVersion
    {
        Lowest,
        HighestPatch,
        HighestMinor,
        Highest,
        Ignore
    }

    /// <summary>
    /// -FileConflictAction (lower-cased name); None passes nothing.
    /// </summary>
    public enum NuGetFileConflictAction
    {
        None,
        Overwrite,
        Ignore
    }

    /// <summary>
    /// -HashAlgorithm / -TimestampHashAlgorithm: the description is passed; None passes nothing.
    /// </summary>
    public enum NuGetHashAlgorithmName
    {
        None,
        [Description("SHA256")] SHA256,
        [Description("SHA384")] SHA384,
        [Description("SHA512")] SHA512
    }

    /// <summary>
    /// -CertificateStoreLocation; None passes nothing.
    /// </summary>
    public enum NuGetStoreLocation
    {
        None,
        CurrentUser,
        LocalMachine
    }

    /// <summary>
    /// -CertificateStoreName; My is nuget.exe's default and is not passed.
    /// </summary>
    public enum NuGetStoreName
    {
        My,
        AddressBook,
        AuthRoot,
        CertificateAuthority,
        Disallowed,
        Root,
        TrustedPeople,
        TrustedPublisher
    }

    /// <summary>
    /// -SymbolPackageFormat: the description is passed; Default passes nothing.
    /// </summary>
    public enum SymbolPackageFormat
    {
        Default,
        [Description("symbols.nupkg")] SymbolsNupkg,
        [Description("snupkg")] Snupkg
    }
}
