using System.Collections.Generic;
using Continua.API.PlugIns;
using Continua.Plugins.DTO;
using Continua.Common.Services.DataTransferObjects;

namespace Continua.Web.PlugIn
{
    /// <summary>
    /// The model of a plug-in's settings form: its description, the saved plug-in, the user's
    /// permissions and how the form is laid out.
    /// </summary>
    public class PlugInPropertyRenderer : PropertyRenderer
    {
        public PlugInPropertyRenderer(TimeZoneOffsetInfo timeZoneOffsetInfo, PlugInDescription description, PlugInDTO plugIn, IList<PermissionDTO> permissions, bool readOnly = false)
            : base(timeZoneOffsetInfo)
        {
            Description = description;
            PlugIn = plugIn;
            Permissions = permissions;
            ReadOnly = readOnly;
        }

        public PlugInDescription Description { get; }

        public PlugInDTO PlugIn { get; }

        public IList<PermissionDTO> Permissions { get; }

        public bool ReadOnly { get; }

        public RenderStyle Style { get; set; }

        public bool RenderTabsView { get; set; }

        public bool RenderName { get; set; }

        public bool RenderEnabled { get; set; }

        public bool RenderComments { get; set; }

        /// <summary>
        /// Shows protected values in clear.
        /// </summary>
        public bool IgnoreProtection { get; set; }
    }
}
