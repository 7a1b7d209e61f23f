using System;
using Continua.Shared.Extensibility.PlugIn;

namespace Continua.Properties.PlugIns
{
    [Serializable]
    public enum MvcVersion
    {
        /// <summary>
        /// Each member maps to an exact System.Web.Mvc assembly version in MvcPlugIn.
        /// </summary>
        MVC10,
        MVC20,
        MVC30,
        MVC40
    }
}
