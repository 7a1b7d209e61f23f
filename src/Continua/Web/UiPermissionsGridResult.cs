using System.Web.Mvc;

namespace Continua.Web
{
    /// <summary>
    /// A grid whose rows carry the user's permissions on them (see UiPermissionsGridHandler).
    /// </summary>
    public class UiPermissionsGridResult : ActionResult
    {
        public UiPermissionsGridResult(GridResult gridResult)
        {
            Grid = gridResult;
        }

        public GridResult Grid { get; }

        public override void ExecuteResult(ControllerContext context)
        {
            Grid.ExecuteResult(context);
        }
    }
}
