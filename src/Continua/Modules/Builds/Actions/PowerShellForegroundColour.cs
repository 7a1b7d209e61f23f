namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// Console colours PowerShell can give error and warning text; Undefined leaves the host's.
    /// </summary>
    public enum PowerShellForegroundColour
    {
        Undefined,
        Black,
        DarkBlue,
        DarkGreen,
        DarkCyan,
        DarkRed,
        DarkMagenta,
        DarkYellow,
        Gray,
        DarkGray,
        Blue,
        Green,
        Cyan,
        Red,
        Magenta,
        Yellow,
        White
    }
}
