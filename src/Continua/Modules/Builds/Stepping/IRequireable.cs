/*
 * Lets a type supply its default property collectors as a sequence.
 */
using System.Collections.Generic;
using Continua.Properties;

namespace Continua.Modules.Builds.Stepping {
    public interface IRequireable {
        IEnumerable<PropertyCollector> GetDefaultCollectors();
    }
}
