/*
 * Registers two-way mappings between Variable, VariableNamespace and their data transfer objects
 * with Mapping<,>.Configure. The namespace mappings reuse the variable mappings through
 * Mapping<,>.Map, so one call sets up all four.
 */
using System.Linq;
using Continua.Shared.Extensions;
using Continua.Variables.Common.DataTransferObjects;

namespace Continua.Shared.Variables
{
    public static class VariableDTOMappings
    {
        public static void ConfigureVariables()
        {
            #region Variable

            Mapping<Variable, VariableDTO>.Configure(
                (v, dto) =>
            {
                dto.Id = v.Id;
                dto.Name = v.Name;
                dto.Description = v.Description;
                dto.ElementType = v.ElementType;
                dto.MaskValue = v.MaskValue;
                // Goes through the Value getter, so the DTO carries decrypted text rather than
                // stored ciphertext.
                dto.Value = v.Value;
                dto.Constant = v.Constant;
                dto.AvailableAsEnvironmentVariable = v.AvailableAsEnvironmentVariable;
                dto.ExpandExpressions = v.ExpandExpressions;
                dto.OverridesParent = v.OverridesParent;
                dto.Namespace = v.Namespace?.Name;
                dto.UpdatedDuringBuild = v.UpdatedDuringBuild;
                dto.Persisted = v.Persisted;
            });

            Mapping<VariableDTO, Variable>.Configure((dto, v) =>
            {
                // A DTO Id is copied only onto a variable that has none yet, so mapping into a
                // loaded entity keeps its Id.
                if(dto.Id != default(System.Guid) && v.Id == default(System.Guid))
                    v.Id = dto.Id;
                v.Name = dto.Name;
                v.Description = dto.Description;
                v.ElementType = dto.ElementType;
                // ElementType and MaskValue are assigned before Value so the setter encrypts by
                // the incoming settings; Constant, Namespace, Persisted and UpdatedDuringBuild are
                // not copied back.
                v.MaskValue = dto.MaskValue;
                v.Value = dto.Value;
                v.AvailableAsEnvironmentVariable = dto.AvailableAsEnvironmentVariable;
                v.ExpandExpressions = dto.ExpandExpressions;
            });

            #endregion

            #region Namespace

            Mapping<VariableNamespace, VariableNamespaceDTO>.Configure((ns, dto) =>
            {
                dto.Id = ns.Id;
                dto.Name = ns.Name;
                dto.Parent = Mapping<VariableNamespace, VariableNamespaceDTO>.Map(ns.Parent);
                dto.Variables = Mapping<Variable, VariableDTO>.Map(ns.Variables).ToArray();

            });

            Mapping<VariableNamespaceDTO, VariableNamespace>.Configure((dto, ns) =>
            {
                if (dto.Id != default(System.Guid) && ns.Id == default(System.Guid))
                    ns.Id = dto.Id;
                ns.Name = dto.Name;
                ns.Parent = Mapping<VariableNamespaceDTO, VariableNamespace>.Map(dto.Parent);
                // Clearing first makes the variables match the DTO list instead of being appended,
                // and Add points each one back at this namespace.
                ns.Clear();
                Mapping<VariableDTO, Variable>.Map(dto.Variables).Each(v => ns.Add(v));
            });

            #endregion

        }
    }
}
