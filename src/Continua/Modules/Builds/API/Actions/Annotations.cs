/*
 * Declares the shared value sets and contracts that build actions use: process output encodings,
 * unit test outcomes, exit code comparison operators and stop targets. It also declares an
 * interface for actions that can supply an installer action and a read-only record for one unit
 * test. Some enum members carry System.ComponentModel Description attributes next to their names.
 */
using System;
using System.ComponentModel;

namespace Continua.Modules.Builds.API.Actions;

/// <summary>
/// Only OEMCodePage, UTF8 and UTF16 carry a Description here; the other members have none.
/// </summary>
public enum ActionProcessEncoding
{
    Default,
    [Description("OEM code page")]
    OEMCodePage,
    CodePage850,
    CodePage1252,
    [Description("UTF8")]
    UTF8,
    [Description("UTF16")]
    UTF16,
    OtherCodePage
}

/// <summary>
/// Every member has a Description, and for the first four it matches the member name.
/// </summary>
public enum BuildStepUnitTestResult
{
    [Description("Success")]
    Success,
    [Description("Inconclusive")]
    Inconclusive,
    [Description("Failure")]
    Failure,
    [Description("Error")]
    Error,
    [Description("")]
    NotRunWithDescription
}

/// <summary>
/// Every member has a lowercase Description phrase.
/// </summary>
public enum ExitCodeEqualityOperator
{
    [Description("less than")]
    LessThan,
    [Description("less than or equal to")]
    LessThanOrEqual,
    [Description("equal to")]
    Equal,
    [Description("not equal to")]
    NotEqual,
    [Description("greater than or equal to")]
    GreaterThanOrEqual,
    [Description("greater than")]
    GreaterThan
}

public interface IInstallableExecuteAction
{
    BuildExecuteAction GetInstallerAction(IBuildSteppingContext context);
}

public interface IUnitTestInfo
{
    /// <summary>
    /// Every member is a read-only getter.
    /// </summary>
    Guid Id { get; }

    int TestHash { get; }
    int FixtureHash { get; }
    int NamespaceHash { get; }

    int BuildId { get; }
    Guid ConfigurationId { get; }
    Guid StageId { get; }
    string AssemblyName { get; }
    string Namespace { get; }
    string Fixture { get; }
    string Name { get; }
    bool Success { get; }
    string Result { get; }
    string Messages { get; }
    string StackTrace { get; }
    bool Executed { get; }
    decimal TestTime { get; }
    bool TestResultChanged { get; }
    bool IsNew { get; }
    int? FirstFailedBuildId { get; }
    string FirstFailedBuildVersion { get; }
    bool Shelved { get; }
    string FullName { get; }
}

public enum StopTarget
{
    Stage,
    Build
}
