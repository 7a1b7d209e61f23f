/*
 * Carries one comparison as a serializable data contract: a left operand, an operator and a right
 * operand. ToString renders it as readable text, with each operand in single quotes.
 */
using System;
using System.Runtime.Serialization;
using Continua.DTO;
using Continua.Shared.Extensions;

namespace Continua.Common.Expressions.DataTransferObjects
{
    [DataContract]
    public class ExpressionDTO : DataTransferObject
    {
        [DataMember(Order = 1), System.ComponentModel.DataAnnotations.DisplayFormat(ConvertEmptyStringToNull = false)]
        public String Left { get; set; }

        [DataMember(Order = 2)]
        public Operator Operator { get; set; }

        [DataMember(Order = 3), System.ComponentModel.DataAnnotations.DisplayFormat(ConvertEmptyStringToNull = false)]
        public String Right { get; set; }

        public ExpressionDTO() { }

        public override string ToString()
        {
            // The operator text is built from the enum member's name, so renaming an Operator
            // member changes this output.
            String op3ToString = Enum.GetName(typeof(Operator), Operator).DeCamelCase(CaseChangeType.LowerCase, false, null);

            // A null or empty Right leaves only the left side and the operator, e.g. for Exists.
            if (!String.IsNullOrEmpty(Right))
            {
                return "'" + Left + "' " + op3ToString + " '" + Right + "'";
            }

            return "'" + Left + "' " + op3ToString;
        }
    }
}
