/*
 * Serializable validation rule for a variable prompt: an expression, a RegexOperator choosing how
 * it is applied, and the message to show. Every member is virtual, so derived types can override
 * it.
 */
using System;
using System.Runtime.Serialization;
using Continua.Common.Expressions;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
  [DataContract]
  public class VariablePromptValidationExpressionDTO
  {
    public VariablePromptValidationExpressionDTO()
    {
    }

    public VariablePromptValidationExpressionDTO(Guid id, string message, string expression, RegexOperator @operator)
    {
      Id = id;
      Message = message;
      Expression = expression;
      Operator = @operator;
    }

    [DataMember(Order = 1)]
    public virtual Guid Id { get; set; }

    [DataMember(Order = 2)]
    public virtual string Message { get; set; }

    [DataMember(Order = 3)]
    public virtual string Expression { get; set; }

    [DataMember(Order = 4)]
    public virtual RegexOperator Operator { get; set; }
  }
}
