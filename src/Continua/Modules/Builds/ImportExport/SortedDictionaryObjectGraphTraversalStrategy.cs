/*
 * Changes YamlDotNet's full object-graph traversal so that dictionaries are written with their
 * keys in sorted order. Each dictionary is copied into a SortedDictionary, and the copy is passed
 * to the base traversal, while everything else is traversed as the base class does.
 */
using System;
using System.Collections.Generic;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.ObjectGraphTraversalStrategies;

namespace Continua.Modules.Builds.ImportExport
{
    public class SortedDictionaryObjectGraphTraversalStrategy : FullObjectGraphTraversalStrategy
    {
        private readonly ITypeResolver typeResolver;

        public SortedDictionaryObjectGraphTraversalStrategy(
            ITypeInspector typeDescriptor, ITypeResolver typeResolver, int maxRecursion, INamingConvention namingConvention, IObjectFactory objectFactory)
            : base(typeDescriptor, typeResolver, maxRecursion, namingConvention, objectFactory)
        {
            // Kept because TraverseDictionary needs it to resolve the type of the sorted copy, and
            // a null resolver throws at construction.
            this.typeResolver = typeResolver ?? throw new ArgumentNullException("typeResolver");
        }

        protected override void TraverseDictionary<TContext>(
            IPropertyDescriptor propertyDescriptor, IObjectDescriptor dictionary, IObjectGraphVisitor<TContext> visitor, Type keyType, Type valueType, TContext context, Stack<FullObjectGraphTraversalStrategy.ObjectPathSegment> path, ObjectSerializer serializer)
        {
            // The default object comparer is used, so keys must implement IComparable and be
            // comparable with each other. Mixed key types, such as a string and an int, throw
            // during Add.
            SortedDictionary<object, object> orderedDictionary = new SortedDictionary<object, object>();

            foreach (System.Collections.DictionaryEntry de in (System.Collections.IDictionary)dictionary.NonNullValue())
            {
                orderedDictionary.Add(de.Key, de.Value);
            }

            // The sorted copy is wrapped with IDictionary as its static type and the type the
            // resolver gives for it.
            var value = new ObjectDescriptor(orderedDictionary, typeResolver.Resolve(typeof(System.Collections.IDictionary), orderedDictionary), typeof(System.Collections.IDictionary));

            base.TraverseDictionary<TContext>(propertyDescriptor, value, visitor, keyType, valueType, context, path, serializer);
        }
    }
}
