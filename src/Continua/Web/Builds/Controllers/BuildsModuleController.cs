using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Continua.Common.Services.DataTransferObjects;

namespace Continua.Web.Builds.Controllers
{
    /// <summary>
    /// Base of the controllers of the builds pages.
    /// </summary>
    public abstract class BuildsModuleController : ContinuaController
    {
        public const string ShowStageWarningsProperty = "ShowStageWarnings";

        public const string CurrentConfigurationKey = "CurrentConfiguration";

        /// <summary>
        /// Whether successful stages with warnings are marked so; the user's setting, on unless
        /// they turned it off.
        /// </summary>
        protected bool ShowStageWarnings
        {
            get
            {
                var property = (Principal.Identity as ContinuaIdentity)?.User?.UserProperties?.FirstOrDefault(p => p.PropertyName == ShowStageWarningsProperty);
                return property == null || !bool.TryParse(property.PropertyValue, out var show) || show;
            }
        }

        /// <summary>
        /// The configuration the page is about, for the layout's menus.
        /// </summary>
        protected void SetCurrentConfiguration(Guid id, string name, IList<PermissionDTO> permissions)
        {
            ViewData[CurrentConfigurationKey] = new SecurableEntityDTO(id, name, null, permissions);
        }

        /// <summary>
        /// The prompted variables posted as "Variables[name]" fields, by name.
        /// </summary>
        protected Dictionary<string, string> ExtractFormVariables(HttpRequestBase request)
        {
            var variables = new Dictionary<string, string>();
            foreach (string key in request.Form.Keys)
            {
                if (key != null && key.StartsWith("Variables[", StringComparison.OrdinalIgnoreCase) && key.EndsWith("]"))
                {
                    variables[key.Substring(10, key.Length - 11)] = request.Form[key];
                }
            }

            return variables;
        }
    }
}
