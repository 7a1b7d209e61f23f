/*
 * Expands query text into descriptors and offers completion suggestions for partly typed queries.
 * Every path starts by parsing with a QueryParser whose resolver knows the variable and object
 * roots. GetDescriptorsIn walks the top-level parse nodes and turns literal gaps and invalid nodes
 * into text descriptors and variable or object nodes into evaluated values; TryExpand merges that
 * list and Expand turns failure into a QueryException. Suggestions come from three sources: the
 * bare "%" and "$" prefixes, the last incomplete node of a single-node parse, and a repository
 * path callback. The optional escape function is applied to each evaluated variable or object
 * value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Querying.Parser;
using Continua.Shared.Descriptors;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using Continua.Stepping.Variables;
using Continua.Stepping.Variables.Descriptors;
using RentaRel.ParserFramework;
using Microsoft.CSharp;

namespace Continua.Querying
{
    /// <summary>
    /// Besides expanding queries, the class is handed to its own variable expansion engine, which
    /// holds a reference back to this instance.
    /// </summary>
    public class QueryExpansionEngine : IQueryExpansionEngine
    {
        /// <summary>
        /// Built in the constructor with this engine passed in; GetValueOf for variable nodes
        /// delegates to it.
        /// </summary>
        private readonly IVariableExpansionEngine _variableExpansion;
        private readonly QueryParser _parser;
        private readonly IDescriptor _root;
        /// <summary>
        /// Receives the repository name and the partial relative path and returns candidate paths;
        /// when null, GetPathSuggestions returns nothing.
        /// </summary>
        private readonly Func<string, string, IEnumerable<string>> _repoPathSuggestionFunc;
        /// <summary>
        /// Applied in place to each evaluated variable or object descriptor, including values
        /// nested in function parameters, but never to literal gaps, escape nodes or parameter
        /// literals.
        /// </summary>
        private readonly Func<string, string> _expressionEscapeFunction;

        public QueryExpansionEngine(INamespaceDescriptor rootVariableDescriptor, IDescriptor rootObjectDescriptor, Func<string, string, IEnumerable<string>> repoPathSuggestionFunc = null, bool returnMaskedStrings = false, bool onlyExpandExpressionVariables = true, Func<string, string> expressionEscapeFunction = null)
        {
            // The resolver is given both roots, so parsed name and function nodes already carry
            // their descriptors when GetValueOf reads them.
            _parser = new QueryParser()
            {
                Resolver = new QueryResolver(rootVariableDescriptor, rootObjectDescriptor)
            };

            RootVariablesDescriptor = rootVariableDescriptor;
            if (rootVariableDescriptor?.VariableNamespace != null)
            {
                // A failure here is only logged at debug level and swallowed, so construction
                // continues with the namespace as it is.
                try
                {
                    rootVariableDescriptor.VariableNamespace.EnsureVariablesHaveNamespace();
                }
                catch (Exception e)
                {
                    var message = $"An error occurred while ensuring variables have namespaces: {e.Message}";
                    Log.Write.Debug(nameof(QueryExpansionEngine), message);
                }
            }

            // This engine receives the current instance while _root and the callbacks are still
            // unset; they are assigned on the following lines, still inside the constructor.
            _variableExpansion = new VariableExpansionEngine(this, returnMaskedStrings, onlyExpandExpressionVariables);
            _root = rootObjectDescriptor;
            _repoPathSuggestionFunc = repoPathSuggestionFunc;
            _expressionEscapeFunction = expressionEscapeFunction;
        }

        public INamespaceDescriptor RootVariablesDescriptor { get; private set; }

        /// <summary>
        /// Only parses the text and reports parse errors, one description per line; nothing is
        /// evaluated.
        /// </summary>
        public bool ValidateExpression(string text, out string errorMessage)
        {
            errorMessage = null;
            var result = _parser.Parse(text);
            if (result.HasErrors())
            {
                string errors = string.Join(Environment.NewLine, result.Errors.Select(x => x.Description));
                errorMessage = $"The expression \"{text}\"contains errors: {errors}";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Parse errors are recorded in errorMessage, but the walk still runs, so a partial
        /// descriptor list can come back together with an error. Suppose a seven-character text has
        /// one child node spanning offsets 2 to 5: the result is the text of offsets 0 to 2, the
        /// node's value, then the text from offset 5 to the end.
        /// </summary>
        public IList<IDescriptor> GetDescriptorsIn(string text, out string errorMessage)
        {
            errorMessage = null;
            var result = _parser.Parse(text);
            var node = (SourceQueryASTNode)result.AST;
            if (result.HasErrors())
            {
                string errors = string.Join(Environment.NewLine, result.Errors.Select(x => x.Description));
                errorMessage = $"The expression \"{text}\" contains errors: {errors}";
            }

            // With no child nodes the list is empty, and TryExpand then falls back to the whole
            // text as one text descriptor.
            if (!node.HasChildren)
                return Array.Empty<IDescriptor>();

            // Remembers the previous child so the literal text between two nodes can be recovered
            // from their offsets.
            ASTNodeBase<QueryASTNodeType> lastNode = null;
            List<IDescriptor> descriptors = new List<IDescriptor>();
            foreach (var cn in node.ChildNodes)
            {
                if (lastNode == null)
                {
                    //first element
                    if (cn.TextRange.StartOffset > 0)
                    {
                        descriptors.Add(new TextDescriptor(text.Substring(0, cn.TextRange.StartOffset)));
                    }
                }
                else if(cn.TextRange.StartOffset > lastNode.TextRange.EndOffset)
                {
                    // Adjacent nodes, where the start equals the previous end, produce no gap
                    // descriptor.
                    descriptors.Add(new TextDescriptor(text.Substring(lastNode.TextRange.EndOffset, cn.TextRange.StartOffset - lastNode.TextRange.EndOffset)));
                }

                // Invalid nodes are copied through as their raw source text instead of being
                // evaluated. They still become lastNode, so the next gap is measured from the
                // end of the invalid node.
                if (cn.IsInvalid)
                {
                    descriptors.Add(new TextDescriptor(text.Substring(cn.TextRange.StartOffset, cn.TextRange.EndOffset - cn.TextRange.StartOffset)));
                    lastNode = cn;
                    continue;
                }
                switch (cn)
                {
                    case VariableQueryASTNode vc:
                    {
                        // A null value is dropped, so that node leaves no entry in the list.
                        var val = GetValueOf(vc);
                        if (val != null) descriptors.Add(val);
                        break;
                    }
                    case ObjectQueryASTNode oc:
                    {
                        var val = GetValueOf(oc);
                        if (val != null) descriptors.Add(val);
                        break;
                    }
                    case EscapeASTNode ec:
                    {
                        // An escape node contributes its Value rather than its raw source text.
                        descriptors.Add(new TextDescriptor(ec.Value));
                        break;
                    }
                    // Other node types add nothing, yet still become lastNode, so their source
                    // text is not copied into the next gap either.
                    default:
                        break;
                }

                lastNode = cn;
            }

           
            
            // Copies the text after the last node; text is never null here because TryExpand
            // handles null and empty first.
            if (lastNode != null && lastNode.TextRange.EndOffset < text.Length)
            {
                descriptors.Add(new TextDescriptor(text.Substring(lastNode.TextRange.EndOffset)));
            }

            return descriptors;
        }

        /// <summary>
        /// With throwIfNotParsable false the caller gets whatever TryExpand produced, which may be
        /// null after an exception or a partial result after parse errors.
        /// </summary>
        public IDescriptor Expand(string text, bool throwIfNotParsable = true)
        {
            if (!TryExpand(text, out var desc, out string error) && throwIfNotParsable)
            {
                throw new QueryException(error);
            }

            return desc;
        }

        /// <summary>
        /// Returns true only when no error message was set; on parse errors desc still holds the
        /// merged partial result while the method returns false.
        /// </summary>
        public bool TryExpand(string text, out IDescriptor desc, out string errorMessage)
        {
            desc = null;
            try
            {
                // Null or empty text is wrapped as a text descriptor without parsing.
                if (string.IsNullOrEmpty(text))
                {
                    desc = new TextDescriptor(text);
                    errorMessage = null;
                    return true;
                }

                var descriptorList = GetDescriptorsIn(text, out errorMessage).ToList();
                // More than one descriptor is merged into one through Descriptor.CoerceToSame; an
                // empty list falls back to the original text.
                desc = descriptorList.Count > 0 ? Descriptor.CoerceToSame(descriptorList) : new TextDescriptor(text);
            }
            catch (Exception e)
            {
                // Continua exceptions report only their message; any other exception reports its
                // detailed string.
                errorMessage = e is ContinuaException ? e.Message : e.ToDetailedString();
            }

            return errorMessage == null;
        }

        /// <summary>
        /// Dispatches on the input: the exact "%" and "$" prefixes list roots, a single erroneous
        /// node is treated as an incomplete query, and anything else is tried as a repository path.
        /// </summary>
        public IList<Suggestion> GetQuerySuggestions(string partialQuery)
        {
            if (string.IsNullOrEmpty(partialQuery))
            {
                return new List<Suggestion>();
            }

            // Namespaces come first, then variables, each group sorted by name.
            if (string.Equals(partialQuery, "%"))
            {
                if (RootVariablesDescriptor == null)
                {
                    return new List<Suggestion>();
                }
                List<Suggestion> suggestions = new List<Suggestion>();
                suggestions.AddRange(RootVariablesDescriptor.VariableNamespace.GetAllVariableNamespaces(true).OrderBy(x => x.Name).Select(x => new Suggestion(SuggestionType.Namespace, x.Name, true, "", $"Access to variables in the {x.Name} namespace")));
                suggestions.AddRange(RootVariablesDescriptor.VariableNamespace.GetAllVariables(false, RootVariablesDescriptor.ForServerEvaluation, false).OrderBy(x => x.Name).Select(x =>
                {
                    // Reads like the namespace name followed by "variable of type" and the element
                    // type, with " Description: ..." appended only when a description exists.
                    var description = $"{x.Namespace?.Name} variable of type {x.ElementType}";
                    if (!string.IsNullOrWhiteSpace(x.Description))
                    {
                        description += $" Description: {x.Description}.";
                    }
                    return new Suggestion(SuggestionType.Variable, x.Name, false, "", description);
                }));

                return suggestions;
            }

            if (string.Equals(partialQuery, "$"))
            {
                if (_root == null)
                {
                    return new List<Suggestion>();
                }
                List<Suggestion> suggestions = new List<Suggestion>();

                suggestions.AddRange(_root.GetMemberNames().Select(x =>
                {
                    var hasMembers = MemberHasMembers(_root, x, out var isValueType, out var description);
                    // A member is offered as Object only when it has members and is not a value
                    // type; otherwise it is a Value.
                    return new Suggestion(hasMembers && !isValueType ? SuggestionType.Object : SuggestionType.Value, x, hasMembers, "", description);
                }));
                return suggestions;
            }

            var result = _parser.Parse(partialQuery);
            // Errors on a single top-level node mean the user is still typing that query, so its
            // last leaf is inspected; all other results go to path suggestions.
            if (result.HasErrors() && result.AST.ChildNodeCount == 1)
            {
                // A trailing dot after an unknown name yields nothing, since there is no
                // descriptor whose members could be listed.
                if (partialQuery.EndsWith("."))
                {
                    if (result.Errors.Any(e => e.ErrorType.In(QueryParserError.UnknownObjectName, QueryParserError.UnknownFunction, QueryParserError.UnknownNamespace, QueryParserError.UnknownVariableName)))
                    {
                        return new List<Suggestion>();
                    }
                }
                return GetQuerySuggestions((BaseQueryASTNode)result.AST.ChildNodes[0]);
            }
            else
            {
                return GetPathSuggestions(result);
            }

        }

        /// <summary>
        /// Only acts when the last top-level node is a path directly preceded by an object query
        /// whose first name is "source", in any case, and whose last name differs from it and is
        /// used as the repository name.
        /// </summary>
        private IList<Suggestion> GetPathSuggestions(ParseData<QueryASTNodeType, QueryParserError> parseResult)
        {
            if (_repoPathSuggestionFunc == null)
            {
                return new List<Suggestion>();
            }

            var pathNode = parseResult.AST.ChildNodes.Last() as PathASTNode;
            if (pathNode == null) return new List<Suggestion>();
            var objectNode = parseResult.AST.ChildNodes.Previous(pathNode) as ObjectQueryASTNode;
            if (objectNode == null) return new List<Suggestion>();
            var objectNameNode = objectNode.ChildNodes.First() as ObjectNameQueryASTNode;
            var repoNameNode = objectNode.ChildNodes.Last() as ObjectNameQueryASTNode;
            if (objectNameNode == null || objectNameNode == repoNameNode ) return new List<Suggestion>();
            if (objectNameNode.Name.ToLower() != "source") return new List<Suggestion>();

            var partialPath = pathNode.Value;
            if (!string.IsNullOrEmpty(partialPath))
            {
                // One leading slash or backslash is removed so the callback receives a relative
                // prefix.
                if (partialPath.StartsWith("/") || partialPath.StartsWith("\\")) partialPath = partialPath.Substring(1);
            }
            // Each returned path's new part starts at this offset, so every path must be at least
            // this long for the Substring calls below.
            var partialPathLength = partialPath.Length;

            IEnumerable<string> paths = _repoPathSuggestionFunc(repoNameNode.Name, partialPath);
            List<Suggestion> suggestions = new List<Suggestion>();

            var previous = string.Empty;
            foreach (string path in paths)
            {
                // Example: with partial "src\Co" (length 6) and path "src\Continua\File.cs", the
                // backslash at index 12 gives Directory "ntinua"; with "src\Cool.txt" no backslash
                // follows and Fill "ol.txt" results. Only backslashes split directories.
                var sepIndex = path.IndexOf("\\", partialPathLength);
                var type = SuggestionType.Fill;
                var value = string.Empty;
                if (sepIndex == -1)
                {
                    value = path.Substring(partialPathLength);
                }
                else
                {
                    type = SuggestionType.Directory;
                    value = path.Substring(partialPathLength, sepIndex - partialPathLength);
                }
                
                // Only consecutive duplicates, compared without case, are collapsed, so this
                // relies on the callback returning paths with equal prefixes next to each other.
                if(string.Equals(value, previous, StringComparison.OrdinalIgnoreCase)) continue;
                suggestions.Add(new Suggestion(type, value, true, "", ""));
                previous = value;
            }

            // Sorted by the enum value of the type, then by text.
            return suggestions.OrderBy(x => x.Type).ThenBy(x => x.Value).ToList();

        }

        private IDescriptor GetValueOf(VariableQueryASTNode node)
        {
            // A namespace child tells the variable engine the name was qualified.
            var hasNamespace = node.HasChildren && node.ChildNodes.Any(cn => cn.NodeType() == QueryASTNodeType.Namespace);
            var expd = _variableExpansion.Expand(node.Variable, hasNamespace);
            if (_expressionEscapeFunction != null)
            {
                expd.EscapeValue(_expressionEscapeFunction);
            }
            return expd;
        }

        /// <summary>
        /// Walks the chain of names and function calls from left to right, linking each link to the
        /// one before it, and returns the last link, or null when there are neither names nor
        /// functions.
        /// </summary>
        private IDescriptor GetValueOf(ObjectQueryASTNode node)
        {
            IDescriptor desc = null;
            IDescriptor lastDesc= null;
            foreach (var cn in node.ChildNodes)
            {
                switch (cn.NodeType())
                {
                    case QueryASTNodeType.ObjectName:
                        var objectName = ((ObjectNameQueryASTNode)cn).Descriptor;

                        if (lastDesc != null)
                        {
                            // For property-value and function descriptors the link goes on their
                            // parent's parent rather than on the descriptor itself.
                            if (objectName is IPropertyValueDescriptor objpd && objpd.Parent != null)
                            {
                                objpd.Parent.Parent = lastDesc;
                            }
                            else if (objectName is IFunctionDescriptor objfd && objfd.Parent != null)
                            {
                                objfd.Parent.Parent = lastDesc;
                            }
                            else
                            {
                                objectName.Parent = lastDesc;
                            }
                        }

                        desc = objectName;
                        lastDesc = objectName;
                        break;
                    case QueryASTNodeType.Function:
                        var fnNode = (FunctionQueryASTNode)cn;
                        // Parameters are evaluated before being attached, recursively evaluating
                        // any nested variable or object queries.
                        var prameters = EvaluateFunctionParameters(fnNode);
                        var functionDescriptor = (IFunctionDescriptor)fnNode.Descriptor;
                        functionDescriptor.Parameters = prameters;

                        if (lastDesc != null)
                        {
                            if (functionDescriptor.Parent != null)
                                functionDescriptor.Parent.Parent = lastDesc;
                        }


                        desc = functionDescriptor;
                        lastDesc = functionDescriptor;
                        break;
                }

            }

            if (_expressionEscapeFunction != null && desc != null)
            {
                desc.EscapeValue(_expressionEscapeFunction);
            }
            return desc;
        }

        /// <summary>
        /// Collapses doubled markers, so "a$$b%%c" becomes "a$b%c"; null or whitespace comes back
        /// unchanged.
        /// </summary>
        private string UnescapeExpressionCharacters(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return value;

            return value.
                Replace("$$", "$").
                Replace("%%", "%");
        }

        /// <summary>
        /// Each parameter node becomes one InputParameter whose Value concatenates its parts in
        /// order; for example a literal "x-" followed by a variable evaluating to "1" gives "x-1".
        /// A null nested result adds nothing.
        /// </summary>
        private InputParameter[] EvaluateFunctionParameters(FunctionQueryASTNode funcNode)
        {
            List<InputParameter> inputParams = new List<InputParameter>();
            if (funcNode.HasChildren)
            {

                foreach (var cn in funcNode.ChildNodes)
                {
                    if (cn is ParameterQueryASTNode pn)
                    {
                        InputParameter ip = new InputParameter();
                        ip.Value = string.Empty;
                        ip.IsString = pn.IsString;
                        foreach (var ppn in pn.ChildNodes)
                        {
                            if (ppn.NodeType() == QueryASTNodeType.Literal)
                            {
                                var literalVal = ((LiteralQueryASTNode)ppn).Value;
                                ip.Value += UnescapeExpressionCharacters(literalVal);
                            }
                            else if (ppn.NodeType() == QueryASTNodeType.VariableQuery)
                            {
                                var desc = GetValueOf((VariableQueryASTNode)ppn);
                                ip.Value += desc?.ToString();
                            }
                            else if (ppn.NodeType() == QueryASTNodeType.ObjectQuery)
                            {
                                var desc = GetValueOf((ObjectQueryASTNode)ppn);
                                ip.Value += desc?.ToString();
                            }
                        }

                        inputParams.Add(ip);
                    }
                }
            }

            return inputParams.ToArray();
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException when a listed member name cannot be fetched; returns
        /// true only for a non-null, non-empty member list.
        /// </summary>
        private static bool MemberHasMembers(IDescriptor parent, string memberName, out bool isValueType, out string description)
        {
            if (!parent.TryGetMember(memberName, out var md))
            {
                throw new ArgumentOutOfRangeException(nameof(memberName));
            }

           var memberNames = md.GetMemberNames();
            isValueType = md.IsValueType();
            description = md.Description;
            return memberNames != null && memberNames.Any();

        }

        /// <summary>
        /// With no node, the root members are listed; otherwise members are offered from the
        /// descriptor at the last leaf, provided the enclosing object or variable query is still
        /// incomplete.
        /// </summary>
        private IList<Suggestion> GetQuerySuggestions(BaseQueryASTNode node)
        {

            List<Suggestion> suggestions = new List<Suggestion>();
            if (node == null)
            {
                suggestions.AddRange(_root.GetMemberNames().Select(x =>
                {
                    var hasMembers = MemberHasMembers(_root, x, out var isValueType, out var description);
                    return new Suggestion(hasMembers && !isValueType ? SuggestionType.Object : SuggestionType.Value, x, hasMembers, "", description);
                }));
                return suggestions;
            }

            var lastLeaf = node.GetLastLeafNode();
            var firstAncestor = (BaseQueryASTNode)lastLeaf.FindFirstAncestor(new List<QueryASTNodeType>()
            {
                QueryASTNodeType.ObjectQuery,
                QueryASTNodeType.VariableQuery
            });

            if (firstAncestor == null) return suggestions;

            if (firstAncestor.IsComplete)
            {
                return suggestions;
            }

            IDescriptor returnDesc = null;
            //check if this node has a valid descriptor, this overrides the context desc
            if (lastLeaf is ParameterQueryASTNode)
            {
                return suggestions;
            }

            // A complete leaf's own descriptor takes precedence over its context descriptor.
            if (lastLeaf.IsComplete)
            {
                returnDesc = lastLeaf.Descriptor;
            }

            if (returnDesc == null && lastLeaf.HasContextDescriptor())
            {
                returnDesc = lastLeaf.ContextDescriptor;
            }

            if (returnDesc == null)
            {
                return suggestions;
            }

            // For a function result the members of its return type are listed.
            if (returnDesc is IReturnValueDescriptor retVal)
            {
                returnDesc = retVal.ReturnDescriptor;
            }

            foreach (var memberName in returnDesc.GetMemberNames())
            {
                SuggestionType memberType = SuggestionType.Value;
                bool hasMembers = false;
                bool valType = false;
                string extraText = string.Empty;
                string description = string.Empty;
                bool hasParameters = false;
                if (returnDesc.TryGetMember(memberName, out var md))
                {
                    hasMembers = md.HasMembers();
                    valType = md.IsValueType();
                    description = md.Description;
                    switch (md)
                    {
                        case INamespaceDescriptor _:
                            memberType = SuggestionType.Namespace;
                            break;
                        case IVariableDescriptor _:
                            memberType = SuggestionType.Variable;
                            break;
                        // An overload set yields one suggestion per overload under the same name
                        // with differing signature text; continue skips the single add after the
                        // switch.
                        case IOverloadedFunctionDescriptor ofd:
                            {
                                foreach (var fd in ofd.FunctionDescriptors)
                                {
                                    HandleFunctionDescriptor(fd, out memberType, out extraText, out description, out hasParameters);
                                    suggestions.Add(new Suggestion(memberType, memberName, hasMembers, extraText, description, hasParameters));
                                }
                                continue;
                            }
                        case IFunctionDescriptor fd:
                                HandleFunctionDescriptor(fd, out memberType, out extraText, out description, out hasParameters);
                            break;
                        case IPropertyValueDescriptor pvd:
                             HandlePropertyValueDescriptor(pvd, out memberType, out extraText, out description);
                            break;
                        default:
                            memberType = hasMembers && !valType ? SuggestionType.Object : SuggestionType.Value;
                            break;
                    }

                }

                // A member that TryGetMember cannot fetch is still added as a Value with an empty
                // description.
                suggestions.Add(new Suggestion(memberType, memberName, hasMembers, extraText, description, hasParameters));
            }

            // Ranks for ordering: objects first, then functions, values, namespaces, variables,
            // directories and fill entries.
            Dictionary<SuggestionType, int> orderMap = new Dictionary<SuggestionType, int>()
            {
                { SuggestionType.Object, 0 },
                { SuggestionType.Function, 2 },
                { SuggestionType.Value, 3 },
                { SuggestionType.Namespace, 4 },
                { SuggestionType.Variable, 5 },
                { SuggestionType.Directory, 6 },
                { SuggestionType.Fill, 7 },
            };

            // Within a rank, names are ordered by the natural comparer.
            var natComp = new NaturalComparer();
            return suggestions.OrderBy(suggestion => orderMap[suggestion.GetSuggestionType()])
                .ThenBy(suggestion => suggestion.Value, natComp).ToList();
        }

        /// <summary>
        /// Builds signature text; for a required "path" of type string and an optional "depth" of
        /// type int this gives "( path : string, [depth : int] )", and no parameters give "(  )".
        /// </summary>
        private void HandleFunctionDescriptor(IFunctionDescriptor functionDescriptor, out SuggestionType memberType, out string extraText, out string description, out bool hasParameters)
        {
            description = functionDescriptor.Description;
            memberType = SuggestionType.Function;


            // build extraText
            var parameterDefinitions = functionDescriptor.GetParameterTypes();
            hasParameters = parameterDefinitions.Length > 0;
            extraText = "( ";
            var codeProvider = new CSharpCodeProvider();
            for (int i = 0; i < parameterDefinitions.Length; i++)
            {
                if (i != 0)
                {
                    extraText += ", ";
                }


                var paramDef = parameterDefinitions[i];
                var paramTypeRef = new System.CodeDom.CodeTypeReference(paramDef.Type);
                // The C# code provider renders System types by their C# keywords, such as string
                // and int.
                var typeName = codeProvider.GetTypeOutput(paramTypeRef);
                extraText += paramDef.IsRequired ? $"{paramDef.Name} : {typeName}" : $"[{paramDef.Name} : {typeName}]";
            }
            extraText += " )";
        }

        /// <summary>
        /// Value when the property is a value type or has no members, otherwise Object; no extra
        /// text is shown.
        /// </summary>
        private void HandlePropertyValueDescriptor(IPropertyValueDescriptor propertyValueDescriptor, out SuggestionType memberType, out string extraText, out string description)
        {
            description = propertyValueDescriptor.Description;
            if (propertyValueDescriptor.IsValueType() || !propertyValueDescriptor.HasMembers())
            {
                memberType = SuggestionType.Value;
            }
            else
            {
                memberType = SuggestionType.Object;
            }

            extraText = string.Empty;
        }
    }
}
