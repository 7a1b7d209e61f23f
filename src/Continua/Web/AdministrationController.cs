namespace Continua.Web
{
    /// <summary>
    /// Base of the controllers of the administration pages.
    /// </summary>
    public abstract class AdministrationController : ContinuaController
    {
    }
}
