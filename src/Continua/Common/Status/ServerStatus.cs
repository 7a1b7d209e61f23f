/*
 * Defines the server states with fixed numeric values, so default(ServerStatus) is Unavailable.
 */
using System;

namespace Continua.Common.Status
{
    [Serializable]
    public enum ServerStatus { Unavailable = 0, Starting = 1, Running = 2, Errored = 3, ShuttingDown = 4, Configuring = 5, DatabaseUnavailable = 6 }
}
