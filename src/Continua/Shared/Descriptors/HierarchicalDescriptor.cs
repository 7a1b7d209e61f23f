using System;
using Continua.Shared.Descriptors;
using Continua.Shared.Extensions;

namespace Continua.Shared.Descriptors
{
    /// <summary>
    /// Builds one node per dotted segment: this node takes the first segment as its name and asks
    /// the factory for a child covering the remainder.
    /// </summary>
    public abstract class HierarchicalDescriptor<T> : DynamicDescriptor, IHierarchicalDescriptor
    {
        private readonly T _contextObject;
        private readonly bool _isLastNode;

        /// <summary>
        /// prepares a hierarchy of descriptors over a provided namespace (like CarrierAccount.CarrierDetails.Custom.CarrierAccountNo), by feeding itself and its children
        /// with pertinent subnamespaces and context
        /// </summary>
        /// <param name="namespace">full namespace e.g. "CarrierAccount.CarrierDetails.Custom.CarrierAccountNo"</param>
        /// <param name="context">the context object should be the same type for all the descriptors in the lineage, in some cases it is null though (e.g. compositekeydescriptor) </param>
        /// <param name="hierarchicalDescriptorFactory"></param>
        public HierarchicalDescriptor(string @namespace, T context, Func<string, T, HierarchicalDescriptor<T>> hierarchicalDescriptorFactory)
        {
            if (string.IsNullOrEmpty(@namespace))
            {
                // A null or empty namespace is rejected because there would be no name for the
                // node.
                throw new ArgumentNullException("Namespace");
            }

            _contextObject = context;
            Name = @namespace.SplitOnFirstMatch(".", out string remainder);
            if (string.IsNullOrEmpty(remainder))
            {
                _isLastNode = true;
            }
            else
            {
                var namespaceChild = hierarchicalDescriptorFactory(remainder, context);
                // The factory may return null to cut the chain short; this node is then not the
                // last node but has no child.
                if (namespaceChild != null)
                {
                    RegisterMember(namespaceChild.Name, namespaceChild);
                }
            }
        }

        protected T ContextObject => _contextObject;

        protected bool IsLastNode => _isLastNode;

        public bool DesignTime { get; set; }
    }
}
