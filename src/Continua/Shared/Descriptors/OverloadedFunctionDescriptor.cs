/*
 * Groups several function descriptors under one name and forwards each query to the overload that
 * best fits the current input parameters. Selection reruns on every member lookup, value read,
 * description read, escape call or return-descriptor read. Before forwarding, it writes the input
 * parameters onto the chosen overload. Overloads are filtered by argument count and scored by
 * ParameterTypesMatch. The highest-scoring overload whose arguments all parse wins; failing that,
 * one with a fitting count; failing that, the first.
 */
using System.Collections.Generic;
using System.Linq;
using System;

namespace Continua.Shared.Descriptors
{
    public class OverloadedFunctionDescriptor : Descriptor, IOverloadedFunctionDescriptor
    {
        /// <summary>
        /// Order matters: the first entry is used when no parameters are set or when no overload
        /// fits the count.
        /// </summary>
        public List<IFunctionDescriptor> FunctionDescriptors { get; } = new List<IFunctionDescriptor>();

        private IFunctionDescriptor GetFunctionOverload()
        {
            // If no parameters are passed then there must only ever be one.
            if (Parameters == null)
            {
                return FunctionDescriptors[0];
            }

            var overloadsWithMatchingNumberOfParameters = new List<IFunctionDescriptor>();
            var matchingPriorityFuncs = new List<KeyValuePair<int, IFunctionDescriptor>>();

            foreach (var potentialOverload in FunctionDescriptors)
            {
                var funcParameterDefinitions = potentialOverload.GetParameterTypes();
                // An overload is a candidate only if the argument count lies between its required
                // count and its total definitions. Two arguments fit (int, optional int) but not
                // (int).
                if (Parameters.Length > funcParameterDefinitions.Length)
                {
                    continue;
                }
                if (Parameters.Length < funcParameterDefinitions.Count(p => p.IsRequired))
                {
                    continue;
                }
                overloadsWithMatchingNumberOfParameters.Add(potentialOverload);
                if (ParameterTypesMatch(funcParameterDefinitions, out var matchingPriority))
                {
                    matchingPriorityFuncs.Add(new KeyValuePair<int, IFunctionDescriptor>(matchingPriority, potentialOverload));
                }
            }

            // OrderBy ascending followed by LastOrDefault picks the highest score. Because OrderBy
            // is stable, the later overload in the list wins a tie.
            var perfectFunc = matchingPriorityFuncs.OrderBy(x => x.Key).Select(x => x.Value).LastOrDefault();
            if (perfectFunc != null)
            {
                perfectFunc.Parameters = Parameters;
                return perfectFunc;
            }

            // Reached when overloads fit the count but some argument did not parse as their
            // declared type.
            var bestFunc = overloadsWithMatchingNumberOfParameters.OrderBy(f => f.Parameters.Length).LastOrDefault();
            if (bestFunc != null)
            {
                bestFunc.Parameters = Parameters;
                return bestFunc;
            }
            
            // There aren't any matching so just go with the first one.
            FunctionDescriptors[0].Parameters = Parameters;
            return FunctionDescriptors[0]; 
        }

        /// <summary>
        /// Sums a weight per definition: int 10000, decimal 1000, DateTime or bool 100, and string
        /// 100000 if the argument has IsString set or 10 otherwise. Each missing optional argument
        /// adds 1. Example: argument "5" scores 10000 against (int), 1000 against (decimal) and 10
        /// against an unflagged string, so the int overload is chosen.
        /// </summary>
        private bool ParameterTypesMatch(ParameterDefinition[] funcParameterDefinitions, out int matchPriority)
        {
            const int priorityMatchMultiplier = 100;

            var parametersMatch = true;
            matchPriority = 0;
            for (var definitionIndex = 0; definitionIndex < funcParameterDefinitions.Length; definitionIndex++)
            {
                var parameterDefinition = funcParameterDefinitions[definitionIndex];

                if (definitionIndex >= Parameters.Length) // There are more definitions than parameters!
                {
                    // A missing trailing argument only matches when its definition is optional,
                    // and the score still grows by 1.
                    parametersMatch = parametersMatch && !parameterDefinition.IsRequired;
                    matchPriority += 1;
                    continue;
                }

                bool parameterMatches;
                var parameter = Parameters[definitionIndex];
                var parameterText = parameter.Value;

                if (parameterDefinition.Type == typeof(int))
                {
                    parameterMatches = int.TryParse(parameterText, out int x);
                    // The weight is added whether or not parsing succeeds. A failing overload is
                    // excluded by the caller because this method then returns false.
                    matchPriority += priorityMatchMultiplier * 100;
                }
                else if (parameterDefinition.Type == typeof(decimal))
                {
                    parameterMatches = decimal.TryParse(parameterText, out decimal x);
                    matchPriority += priorityMatchMultiplier * 10;
                }
                else if (parameterDefinition.Type == typeof(DateTime))
                {
                    parameterMatches = DateTime.TryParse(parameterText, out DateTime x);
                    matchPriority += priorityMatchMultiplier;
                }
                else if (parameterDefinition.Type == typeof(bool))
                {
                    parameterMatches = bool.TryParse(parameterText, out bool x);
                    matchPriority += priorityMatchMultiplier;
                }
                else // string
                {
                    matchPriority += parameter.IsString ? priorityMatchMultiplier * 1000 : 10;
                    parameterMatches = true; // all parameters can be converted to a string!
                }
                parametersMatch = parametersMatch && parameterMatches;
            }

            return parametersMatch;
        }

        /// <summary>
        /// HasMembers is false for the group itself, yet member lookup still forwards to the
        /// selected overload.
        /// </summary>
        public override bool TryGetMember(string name, out IDescriptor descriptor)
        {
            return GetFunctionOverload().TryGetMember(name, out descriptor);
        }

        public override bool HasMembers()
        {
            return false;
        }

        public InputParameter[] Parameters { get; set; }

        /// <summary>
        /// Reading returns the first non-null parent among the overloads. Setting assigns the
        /// parent to every overload, so whichever one is selected later has it.
        /// </summary>
        public override IDescriptor Parent
        {
            get => FunctionDescriptors.FirstOrDefault(fd => fd.Parent != null)?.Parent;
            set
            {
                foreach (var fd in FunctionDescriptors)
                {
                    fd.Parent = value;
                }
            }
        }

        public ParameterDefinition[] GetParameterTypes()
        {
            return GetFunctionOverload().GetParameterTypes();
        }

        public override object GetValue()
        {
            return GetFunctionOverload().GetValue();
        }

        public IDescriptor ReturnDescriptor => GetFunctionOverload().ReturnDescriptor;

        /// <summary>
        /// A null escape function is ignored. Otherwise only the overload selected at this moment
        /// receives it.
        /// </summary>
        public override void EscapeValue(Func<string, string> escapeFunction)
        {
            if (escapeFunction == null)
            {
                return;
            }

            GetFunctionOverload().EscapeValue(escapeFunction);
        }

        public override string Description
        {
            get => GetFunctionOverload().Description;
            // Assigning a description throws NotSupportedException; only reading is forwarded.
            set => throw new NotSupportedException();
        }

        public bool IsProperty => false;

        public override IEnumerable<string> GetMemberNames()
        {
            return new string[0];
        }

        /// <summary>
        /// Any non-null text coerces to a TextDescriptor holding that text. Null returns false.
        /// </summary>
        public override bool TryCoerce(string value, out IDescriptor descriptor)
        {
            if (value != null)
            {
                descriptor = new TextDescriptor(value);
                return true;
            }

            descriptor = null;
            return false;
        }
    }
}
