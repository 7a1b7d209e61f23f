/*
 * Lists the ASP.NET MVC versions the MVC plug-in can look for, with display names held in
 * `Description` attributes.
 */
using System;
using System.ComponentModel;
using Continua.API.PlugIns;

namespace Continua.Properties.PlugIns
{
    [Serializable]
    public enum MvcVersion
    {
        [Description("MVC 1")] MVC10,
        [Description("MVC 2")] MVC20,
        [Description("MVC 3")] MVC30,
        [Description("MVC 4")] MVC40
    }
}
