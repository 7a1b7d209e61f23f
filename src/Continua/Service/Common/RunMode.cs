/*
 * Modes the service executable can run in, chosen from command-line arguments.
 */
using System;

namespace Continua.Service.Common
{
    public enum RunMode
    {
        Service,
        Install,
        Uninstall,
        Migrate,
        Console,
        Help,
    }
}
