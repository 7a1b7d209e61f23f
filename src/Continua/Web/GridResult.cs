using System.Collections;
using System.Web.Mvc;

namespace Continua.Web
{
    /// <summary>
    /// One page of rows for a client grid, as JSON: the rows, the total count and the message to
    /// show where the user may not see the rows.
    /// </summary>
    public class GridResult : JsonResult
    {
        public GridResult(string permissionMessage, IEnumerable rows, int totalCount)
        {
            PermissionMessage = permissionMessage;
            Rows = rows;
            TotalCount = totalCount;
            Data = new { rows = Rows, total = TotalCount, permissionMessage = PermissionMessage };
            JsonRequestBehavior = JsonRequestBehavior.AllowGet;
        }

        public string PermissionMessage { get; }

        public IEnumerable Rows { get; }

        public int TotalCount { get; }
    }
}
