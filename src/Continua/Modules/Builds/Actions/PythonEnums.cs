using System.ComponentModel;

namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// What the Python action runs: a script file, a module (-m) or inline commands (-c).
    /// </summary>
    public enum PythonRunType
    {
        Script,
        Module,
        Commands
    }

    /// <summary>
    /// The Python version the command line is built for; the description is the version the
    /// switches are checked against, and Latest allows them all.
    /// </summary>
    public enum PythonCommandLineVersion
    {
        Latest,
        [Description("3.12")] Version312,
        [Description("3.11")] Version311,
        [Description("3.10")] Version310,
        [Description("3.9")] Version39,
        [Description("3.8")] Version38,
        [Description("3.7")] Version37,
        [Description("3.6")] Version36,
        [Description("3.5")] Version35,
        [Description("3.4")] Version34,
        [Description("3.3")] Version33,
        [Description("3.2")] Version32,
        [Description("3.1")] Version31,
        [Description("3.0")] Version30,
        [Description("2.7")] Version27,
        [Description("2.6")] Version26,
        [Description("2.5")] Version25,
        [Description("2.4")] Version24,
        [Description("2.3")] Version23,
        [Description("2.2")] Version22,
        [Description("2.1")] Version21,
        [Description("2.0")] Version20
    }

    /// <summary>
    /// --check-hash-based-pycs default, always or never; Nothing passes no switch.
    /// </summary>
    public enum PythonCheckHashBasedPycsOption
    {
        Nothing,
        Default,
        Always,
        Never
    }

    /// <summary>
    /// -O removes assert statements, -OO docstrings as well.
    /// </summary>
    public enum PythonRemoveCodeOption
    {
        Nothing,
        AssertStatements,
        Docstrings
    }

    /// <summary>
    /// -Q old, new, warn or warnall (Python 2 only).
    /// </summary>
    public enum PythonDivisionControl
    {
        Default,
        Old,
        New,
        Warn,
        WarnAll
    }

    /// <summary>
    /// -v for each module initialised, -vv for each file checked.
    /// </summary>
    public enum PythonVerbosity
    {
        Normal,
        Module,
        File
    }

    /// <summary>
    /// -b warns and -bb errors when comparing bytes with str.
    /// </summary>
    public enum PythonComparingBytesOption
    {
        Default,
        Warning,
        Error
    }

    /// <summary>
    /// -t warns and -tt errors on inconsistent tab use.
    /// </summary>
    public enum PythonIndentationOption
    {
        Default,
        Warning,
        Error
    }

    /// <summary>
    /// --download or --no-download for virtualenv; Default passes neither.
    /// </summary>
    public enum PythonVirtualenvDownloadOption
    {
        Default,
        Download,
        DoNotDownload
    }

    /// <summary>
    /// virtualenv output: Normal passes no flag, Verbose -v and Quiet -q.
    /// </summary>
    public enum PythonVirtualenvVerbosity
    {
        Normal,
        Verbose,
        Quiet
    }

    /// <summary>
    /// --doctest-report format; Default passes none.
    /// </summary>
    public enum PyTestDoctestReportFormat
    {
        Default,
        Udiff,
        Cdiff,
        Ndiff,
        OnlyFirstFailure,
        None
    }

    /// <summary>
    /// --import-mode prepend or append; Default passes none.
    /// </summary>
    public enum PyTestImportMode
    {
        Default,
        Prepend,
        Append
    }

    /// <summary>
    /// pytest output: Quiet gives -q, Verbose -v and VeryVerbose -vv.
    /// </summary>
    public enum PyTestVerbosity
    {
        Quiet,
        Normal,
        Verbose,
        VeryVerbose
    }
}
