using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Common.Expressions;
using Continua.Variables.Common.DataTransferObjects;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    /// <summary>
    /// Represents a variable linked to a configuration.
    /// </summary>
    [DataContract]
    public class ConfigurationVariableDTO : VariableDTO
    {
        /// <summary>
        /// Order 23 sits out of sequence at the top but must stay unique among this class and
        /// VariableDTO's members.
        /// </summary>
        [DataMember(Order = 23)]
        public List<VariablePromptValidationExpressionDTO> ValidationExpressions { get; set; } = new List<VariablePromptValidationExpressionDTO>();

        /// <summary>
        /// Leaves the prompt fields unset; PromptType stays null, which ShouldExpandValue treats as
        /// a plain variable.
        /// </summary>
        public ConfigurationVariableDTO()
        {
        }

        public ConfigurationVariableDTO(Guid id, string name, string desc, string value, ElementType elementType, bool maskValue, bool expandExpressions, bool overridesParent)
            : base(name, desc, value, elementType, maskValue, expandExpressions, overridesParent)
        {
            Id = id;
        }

        /// <summary>
        /// Assigns OverridesParent again after the base constructor already received it; the later
        /// value wins, and both are the same argument.
        /// </summary>
        public ConfigurationVariableDTO(string name, string desc, string value, ElementType elementType, bool expandExpressions, bool overridesParent, PlugInPropertyType promptType, string[] promptOptionValues, string[] promptOptionLabels, bool maskValue, int promptDisplayOrder, bool required, bool expandExpressionInOptions, bool readOnly, bool readOnlyOnPromotion)
            : base(name, desc, value, elementType, maskValue, expandExpressions, overridesParent)
        {
            PromptType = promptType;
            OptionListLabels = promptOptionLabels;
            OptionListValues = promptOptionValues;
            DisplayOrder = promptDisplayOrder;
            Required = required;
            ExpandExpressionsInOptions = expandExpressionInOptions;
            OverridesParent = overridesParent;
            ReadOnlyOnPromotion = readOnlyOnPromotion;
            ReadOnly = readOnly;
        }

        public ConfigurationVariableDTO(Guid id, string name, string desc, string value, ElementType elementType, bool expandExpressions, bool overridesParent, PlugInPropertyType promptType, string[] promptOptionValues, string[] promptOptionLabels, bool maskValue, int promptDisplayOrder, bool required, bool expandExpressionInOptions, bool readOnly, bool readOnlyOnPromotion)
            : this(name, desc, value, elementType, expandExpressions, overridesParent, promptType, promptOptionValues, promptOptionLabels, maskValue, promptDisplayOrder, required, expandExpressionInOptions, readOnly, readOnlyOnPromotion)
        {
            Id = id;
        }

        /// <summary>
        /// Nullable so that a variable with no prompt can be told apart from any prompt type.
        /// </summary>
        [DataMember(Order = 15)]
        public PlugInPropertyType? PromptType { get; set; }

        [DataMember(Order = 16)]
        public string[] OptionListLabels { get; set; }

        [DataMember(Order = 17)]
        public string[] OptionListValues { get; set; }

        [DataMember(Order = 18)]
        public int DisplayOrder { get; set; }

        [DataMember(Order = 19)]
        public bool Required { get; set; }

        [DataMember(Order = 20)]
        public bool ExpandExpressionsInOptions { get; set; }

        [DataMember(Order = 21)]
        public bool ReadOnlyOnPromotion { get; set; }

        [DataMember(Order = 22)]
        public bool ReadOnly { get; set; }

        /// <summary>
        /// The prompt's options as label and value pairs after expansion (IBuildService.GetExpandedVariablePrompts),
        /// set by the web pages that show the prompt.
        /// </summary>
        public IList<KeyValuePair<string, string>> ValueOptions { get; set; }

        /// <summary>
        /// We don't support expand expresisons in List and CheckBox types since the labels and values
        /// can look like expressions, and we would need to make sure the ones that are supposed to be expression (all) will expand
        /// and the other don't. Variables that have been set up for things like checkbox without consideration
        /// for expand expressions - this is a corner case bridged by this exclusion.
        /// </summary>
        /// <returns>True if value can be expanded for this prompt type</returns>
        public bool ShouldExpandValue()
        {
            if (!ExpandExpressions)
            {
                return false;
            }

            if (ElementType != ElementType.Text)
            {
                return false;
            }

            // A null PromptType passes straight through, so a variable without a prompt may still
            // expand.
            if (PromptType != null)
            {
                if (PromptType != PlugInPropertyType.Text
                    && PromptType != PlugInPropertyType.Memo
                    && PromptType != PlugInPropertyType.Password
                    && PromptType != PlugInPropertyType.RadioButtonSelection)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Unlike ShouldExpandValue, a null PromptType returns false here, and TextPrompt is not in
        /// the allowed set.
        /// </summary>
        public bool ShouldExpandOptionList()
        {
            if (!ExpandExpressionsInOptions)
            {
                return false;
            }

            // Comparing a null nullable against an enum value is never equal, so null always falls
            // into this branch.
            if (PromptType != PlugInPropertyType.Memo
                    && PromptType != PlugInPropertyType.Password
                    && PromptType != PlugInPropertyType.RadioButtonSelection)
            {
                return false;
            }

            return true;
        }
    }
}
