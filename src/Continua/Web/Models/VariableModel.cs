/*
 * Presents a variable with the time zone used to show its values and the URLs that fetch and
 * delete it. It can be built empty, or as a copy of an existing VariableDTO.
 */
using Continua.Variables.Common.DataTransferObjects;

namespace Continua.Web.Models
{
    /// <summary>
    /// A variable as the variables pages list it, with the links to fetch and delete it.
    /// </summary>
    public class VariableModel : VariableDTO
    {
        public VariableModel(TimeZoneOffsetInfo timeZoneOffsetInfo)
        {
            TimeZoneOffsetInfo = timeZoneOffsetInfo;
        }

        /// <summary>
        /// Sets the time zone through the other constructor, then copies the listed properties one
        /// by one. Any other VariableDTO property keeps its default value here.
        /// </summary>
        public VariableModel(TimeZoneOffsetInfo timeZoneOffsetInfo, VariableDTO variable) : this(timeZoneOffsetInfo)
        {
            Id = variable.Id;
            Name = variable.Name;
            Description = variable.Description;
            Value = variable.Value;
            ElementType = variable.ElementType;
            AvailableAsEnvironmentVariable = variable.AvailableAsEnvironmentVariable;
            Constant = variable.Constant;
            MaskValue = variable.MaskValue;
            ExpandExpressions = variable.ExpandExpressions;
            IsOverridden = variable.IsOverridden;
            OverridesParent = variable.OverridesParent;
            Namespace = variable.Namespace;
        }

        public TimeZoneOffsetInfo TimeZoneOffsetInfo { get; }

        public string GetUrl { get; set; }

        public string DeleteUrl { get; set; }
    }
}
