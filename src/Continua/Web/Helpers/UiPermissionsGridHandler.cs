using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Web.Security;

namespace Continua.Web.Helpers
{
    /// <summary>
    /// Adds to each grid row which of the given permissions the user holds on it, so the page
    /// offers only the actions the user may take.
    /// </summary>
    public class UiPermissionsGridHandler
    {
        private readonly Guid _userId;
        private readonly ContinuaController _controller;

        public UiPermissionsGridHandler(Guid userId, ContinuaController controller)
        {
            _userId = userId;
            _controller = controller;
        }

        public IList<object> DecorateRowsWithPermissions<T>(IEnumerable<T> rows, SecurityArea area, params string[] permissions)
        {
            var held = _controller.Principal.Permissions;
            var granted = permissions.Where(p => held.Any(h => h.IsAdmin || h.Matches(p))).ToArray();
            return rows.Select(row => (object)new { Row = row, UserId = _userId, Area = area.ToString(), Permissions = granted }).ToList();
        }
    }
}
