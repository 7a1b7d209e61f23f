/*
 * Supplies the current UTC time from the system clock through ITimeProvider.
 */
using System;

namespace Continua.Modules.Builds.Agent.Services
{
    internal class SystemTimeProvider : ITimeProvider
    {
        public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
    }
}
