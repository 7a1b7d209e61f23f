using System;
using System.Collections.Generic;

namespace Continua.Properties
{
    /// <summary>
    /// Finds and stores the property collectors.
    /// </summary>
    public interface IPropertyCollectorManager
    {
        IList<PropertyCollector> GetPropertyCollectors(bool includeServerCollectors);
    }
}
