/*
 * Carries a comparison made of a left operand, an Operator and an optional right operand as an
 * ordered data contract, and renders it as quoted text for display.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using Continua.Common.Expressions;
using Continua.Shared.Extensions;

namespace Continua.Common.Services.DataTransferObjects
{
    [DataContract]
    public class ExpressionDTO : DataTransferObject 
    {
        [DataMember( Order = 1 )]
        public string Left { get; set; }

        [DataMember( Order = 2 )]
        public Operator Operator { get; set; }

        [DataMember( Order = 3 )]
        public string Right { get; set; }

        public override string ToString()
        {
            // A null or empty Right gives the shorter form with no right operand, so no empty ''
            // pair appears. In both forms the operator's enum name is passed through
            // DeCamelCase(true) before formatting.
            if (!string.IsNullOrEmpty(Right))
                return string.Format("'{0}' {1} '{2}'", Left, Enum.GetName(typeof (Operator), Operator).DeCamelCase(true), Right);

            return string.Format("'{0}' {1}", Left, Enum.GetName(typeof (Operator), Operator).DeCamelCase(true));
        }
    }
}
