/*
 * Persisted description of how a variable is prompted for: its option lists, display flags and
 * regex validation rules. Option lists are stored as single strings joined by Environment.NewLine
 * and exposed as arrays through wrapper properties. Copy clones a prompt for reuse with a fresh
 * identity.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Continua.API.PlugIns;
using Continua.Common.Expressions;
using Continua.Shared;
using Continua.Shared.Variables;

namespace Continua.Modules.Builds
{
     public class VariablePrompt
     {
          public VariablePrompt()
          {
               ValidationExpressions = new List<VariablePromptValidationExpression>();
          }

          public virtual Guid Id { get; set; }

          [Required]
          public virtual Variable Variable { get; set; }

          public virtual PlugInPropertyType PromptType { get; set; }

          public virtual string OptionListLabelsString { get; set; }

          public virtual string OptionListValuesString { get; set; }

          /// <summary>
          /// Null maps to null and an empty array to an empty string; because splitting an empty
          /// string yields one empty entry, an empty array reads back as a single empty value.
          /// Example: {"a","b"} is stored as a and b separated by Environment.NewLine.
          /// </summary>
          public virtual string[] OptionListValues
          {
               get { return OptionListValuesString?.Split(new[] { System.Environment.NewLine }, StringSplitOptions.None); }
               set
               {
                    if (value == null) OptionListValuesString = null;
                    else if (value.Length < 1) OptionListValuesString = string.Empty;
                    else OptionListValuesString = string.Join(System.Environment.NewLine, value);
               }
          }
          public virtual string[] OptionListLabels
          {
               // Falls back to the values when no labels string is stored (null only; an empty
               // labels string still splits), so each option is then shown by its value.
               get { return OptionListLabelsString == null ? OptionListValues : OptionListLabelsString.Split(new[] { System.Environment.NewLine }, StringSplitOptions.None); }
               set
               {
                    if (value == null) OptionListLabelsString = null;
                    else if (value.Length < 1) OptionListLabelsString = string.Empty;
                    else OptionListLabelsString = string.Join(System.Environment.NewLine, value);
               }
          }
          [Range(0, int.MaxValue)]
          public virtual int DisplayOrder { get; set; }
          public virtual bool Required { get; set; }
          public virtual bool ReadOnlyOnPromotion { get; set; }
          public virtual bool ReadOnly { get; set; }
          public virtual bool ExpandExpressionsInOptions { get; set; }

          /// <summary>
          /// Shallow copy with Id reset to Guid.Empty so it is treated as new. The list is new but
          /// holds the same expression objects, whose VariablePrompt still points at this prompt,
          /// and Variable is shared with the original.
          /// </summary>
          public virtual VariablePrompt Copy()
          {
               var copy = (VariablePrompt)MemberwiseClone();
               copy.Id = Guid.Empty;
               copy.ValidationExpressions = new List<VariablePromptValidationExpression>(ValidationExpressions);
               return copy;
          }
          public virtual IList<VariablePromptValidationExpression> ValidationExpressions { get; set; }
     }

     public class VariablePromptValidationExpression
     {
          public VariablePromptValidationExpression()
          {

          }

          public virtual Guid Id { get; set; }
          public virtual VariablePrompt VariablePrompt { get; set; }
          [StringLength(10240)]
          public virtual string Message { get; set; }
          [Required, StringLength(1024)]
          public virtual string Expression { get; set; }
          public virtual RegexOperator Operator { get; set; }
     }
}
