/*
 * Declares one method through which an implementing plug-in returns a list of version properties.
 */
using System.Collections.Generic;

using Continua.Shared.PropertyCollectors.DTO;

namespace Continua.Modules.Builds.PropertyCollectors.PlugIns
    {
    public interface IMultipleVersionPlugIn
        {
        IList<PropertyDTO> GetVersionProperties();
        }
    }
