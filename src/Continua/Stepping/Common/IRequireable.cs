using System.Collections.Generic;
using Continua.Shared.PropertyCollectors;
// ONLY put using statements for Common namespaces below this comment

namespace Continua.Stepping.Common
{
    /// <summary>
    /// Supplies the default property collectors an action requires.
    /// </summary>
    public interface IRequireable
    {
        #region Public Methods

        IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors();

        #endregion
    }
}
