/*
 * Class attribute, repeatable and inherited by subclasses, that declares a category name and its
 * description, the same pair PlugInCategoryDescription holds.
 */
using System;

namespace Continua.API.PlugIns
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class PlugInCategoryDescriptionAttribute : Attribute
    {
        public string CategoryName { get; set; }

        public string CategoryDescription { get; set; }

        public PlugInCategoryDescriptionAttribute(string name, string description)
        {
            CategoryName = name;
            CategoryDescription = description;
        }
    }
}
