/*
 * Registers two-way mappings between the variable, namespace and expression business objects and
 * their DTOs with the generic Mapping helper. The namespace mappings call the variable mappings
 * and themselves recursively through Parent, so the whole ancestor chain and every scope's
 * variables map in one call. ConfigureVariables has to run before any of these types are mapped.
 * Going from DTO to business object, an existing Id is never overwritten.
 */
using Continua.Common.Expressions.DataTransferObjects;
using Continua.Shared;
using Continua.Shared.Extensions;
using Continua.Stepping.Expressions;
using Continua.Variables.Common.DataTransferObjects;
using System.Linq;

namespace Continua.Stepping.Variables
{
    /// <summary>
    /// Configures the mappings for all variables
    /// dtos and the business objects.
    /// </summary>
    public static class VariableDTOMappings
    {
        public static void ConfigureVariables()
        {
            // map from business object to dto
            Mapping<Variable, VariableDTO>.Configure((v, dto) =>
            {
                dto.Id = v.Id;
                dto.Name = v.Name;
                dto.Description = v.Description;
                dto.ElementType = v.ElementType;
                dto.MaskValue = v.MaskValue;
                // Goes through the Value getter, so the DTO carries the decrypted text of a
                // Password variable.
                dto.Value = v.Value;
                // Constant is copied to the DTO only; the reverse mapping leaves it alone because
                // its setter is protected.
                dto.Constant = v.Constant;
                dto.AvailableAsEnvironmentVariable = v.AvailableAsEnvironmentVariable;
                dto.ExpandExpressions = v.ExpandExpressions;
                // Computed by walking ancestor namespaces, so it relies on v.Namespace being set
                // on the source variable.
                dto.OverridesParent = v.OverridesParent;
            });

            // map from dto to business object
            Mapping<VariableDTO, Variable>.Configure((dto, v) =>
            {
                // A DTO Id is adopted only when the target has none yet, so an already persisted
                // object keeps its own Id.
                if (dto.Id != System.Guid.Empty && v.Id == System.Guid.Empty)
                {
                    v.Id = dto.Id;
                }
                v.Name = dto.Name;
                v.Description = dto.Description;
                // Type is set before Value so the Value setter encrypts Password input and picks
                // defaults for the right type.
                v.ElementType = dto.ElementType;
                v.MaskValue = dto.MaskValue;
                v.Value = dto.Value;
                v.AvailableAsEnvironmentVariable = dto.AvailableAsEnvironmentVariable;
                v.ExpandExpressions = dto.ExpandExpressions;
            });

            // map from business object to dto
            Mapping<VariableNamespace, VariableNamespaceDTO>.Configure((ns, dto) =>
            {
                dto.Id = ns.Id;
                dto.Name = ns.Name;
                // Recurses up the Parent chain until a null parent ends it.
                dto.Parent = Mapping<VariableNamespace, VariableNamespaceDTO>.Map(ns.Parent);
                dto.Variables = Mapping<Variable, VariableDTO>.Map(ns.Variables).ToArray();
            });

            // map from dto to business object
            Mapping<VariableNamespaceDTO, VariableNamespace>.Configure((dto, ns) =>
            {
                if (dto.Id != System.Guid.Empty && ns.Id == System.Guid.Empty)
                {
                    ns.Id = dto.Id;
                }
                ns.Name = dto.Name;
                ns.Parent = Mapping<VariableNamespaceDTO, VariableNamespace>.Map(dto.Parent);
                // Variables are replaced, not merged; Add re-points each mapped variable's
                // Namespace at ns.
                ns.Variables.Clear();
                Mapping<VariableDTO, Variable>.Map(dto.Variables).Each(v => ns.Add(v));
            });
            
            // map from business object to dto
            Mapping<Expression, ExpressionDTO>.Configure((e, dto) =>
            {
                dto.Left = e.Left;
                dto.Operator = e.Operator;
                dto.Right = e.Right;
            });

            // map from dto to business object
            Mapping<ExpressionDTO, Expression>.Configure((dto, e) =>
            {
                e.Left = dto.Left;
                e.Operator = dto.Operator;
                e.Right = dto.Right;
            });
        }
    }
}
