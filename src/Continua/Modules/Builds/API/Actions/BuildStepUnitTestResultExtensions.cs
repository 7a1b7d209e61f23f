/*
 * Turns a BuildStepUnitTestResult value into display text by reading the Description attribute on
 * its enum field.
 */
namespace Continua.Modules.Builds.API.Actions
{
    public static class BuildStepUnitTestResultExtensions
    {
        public static string ToDescription(this BuildStepUnitTestResult value)
        {
            var attributes = (System.ComponentModel.DescriptionAttribute[])value.GetType().GetField(value.ToString()).GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false);
            // Falls back to the value's own name when its field has no Description attribute.
            return attributes.Length > 0 ? attributes[0].Description : value.ToString();
        }
    }
}
