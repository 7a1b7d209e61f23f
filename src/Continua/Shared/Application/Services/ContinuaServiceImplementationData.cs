using System;

namespace Continua.Shared.Application.Services
{
    /// <summary>
    /// What a service host resolves from the container for each service instance.
    /// </summary>
    public class ContinuaServiceImplementationData
    {
        public Type ServiceTypeToHost { get; set; }
    }
}
