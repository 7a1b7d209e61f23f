namespace Continua.Web.PlugIn
{
    /// <summary>
    /// How plug-in properties are laid out: as the prompts of the queue dialog, as table rows, in a
    /// table, in tabs, or without the page scripts.
    /// </summary>
    public enum RenderStyle
    {
        Prompt,
        TableRows,
        TableView,
        Tabs,
        NoScripts
    }
}
