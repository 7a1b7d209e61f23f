/*
 * Turns a dotted path into a chain of descriptors, one per segment, all sharing one context
 * object, with each child built by the supplied factory.
 */
using System;
using System.Linq;
using Continua.Shared.Constants;

namespace Continua.Shared.Descriptors
{
    public abstract class HierarchicalDescriptior<T> : DynamicDescriptor, IHierarchicalDescriptor
    {
        protected T ContextObject;
        protected bool IsLastNode = false;

        public HierarchicalDescriptior(string @namespace, T context, Func<string, T, HierarchicalDescriptior<T>> func)
        {
            if (string.IsNullOrEmpty(@namespace))
                throw new ArgumentNullException("Namespace");

            ContextObject = context;            

            string[] KeyedObject = @namespace.Split('.');
            Name = KeyedObject[0];

            if (KeyedObject.Count() > 1)
            {
                // For "a.b.c", Name is "a", the factory gets "b.c", and its result is registered
                // as "b".
                var SubItem = func.Invoke(string.Join(".", KeyedObject, 1, KeyedObject.Count() - 1), ContextObject);
                RegisterMember(KeyedObject[1], SubItem, false);
            }
            else
            {
                // A path with only one segment ends the recursion here.
                IsLastNode = true;
            }
        }

        public override string Name { get; set; }
    }
}
