using System;
using System.Reflection;

namespace Continua.Shared.Extensions
{
    public static class AssemblyExtensions
    {
        public static Version GetAssemblyVersion(this Assembly assembly)
        {
            return assembly?.GetName().Version;
        }
    }
}
