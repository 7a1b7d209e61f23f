/*
 * Attribute data, placeable several times on one property, holding a request URL format, an HTTP
 * method, headers and dependent field names; the constructors only store the URL format when one
 * is given.
 */
using System;

namespace Continua.API.PlugIns
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public sealed class AjaxLookupListAttribute : Attribute
    {
        public AjaxLookupListAttribute()
        {
        }

        public AjaxLookupListAttribute(string requestUrlFormat)
        {
            RequestUrlFormat = requestUrlFormat;
        }

        public string[] DependantFields { get; set; }
        public string RequestUrlFormat { get; set; }
        public string[] RequestHeaders { get; set; }
        public string RequestMethod { get; set; }
    }
}
