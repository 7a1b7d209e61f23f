/*
 * Repeatable class attribute that gives a property group name an order number; UseHalfWidthColumns
 * can be set only as a named argument.
 */
using System;

namespace Continua.API.PlugIns
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class PlugInGroupOrderAttribute : Attribute
    {
        public string GroupName { get; set; }

        public int GroupOrder { get; set; }

        public PlugInGroupOrderAttribute(string name, int order)
        {
            GroupName = name;
            GroupOrder = order;
        }

        public bool UseHalfWidthColumns { get; set; }
    }
}
