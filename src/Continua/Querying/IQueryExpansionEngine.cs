/*
 * Declares how a query string becomes a descriptor, either throwing on bad input or returning
 * false with an error message. It also offers suggestions for partial queries and exposes the root
 * variables namespace.
 */
using System.Collections.Generic;

using Continua.Shared.Descriptors;
using Continua.Stepping.Common;
using Continua.Stepping.Variables.Descriptors;

namespace Continua.Querying
{
    public interface IQueryExpansionEngine
    {
        IDescriptor Expand(string query, bool throwIfNotParsable = true);

        bool TryExpand(string text, out IDescriptor desc, out string errorMessage);

        IList<Suggestion> GetQuerySuggestions(string partialQuery);

        INamespaceDescriptor RootVariablesDescriptor { get; }
    }
}
