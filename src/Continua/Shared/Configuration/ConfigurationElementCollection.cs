/*
 * Generic base for configuration collections. A subclass says how to build an element and which
 * key identifies it. This class plugs those into the base collection's untyped CreateNewElement
 * and GetElementKey hooks and adds a typed indexer and a list snapshot.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;

namespace Continua.Shared.Configuration
{
    public abstract class ConfigurationElementCollection<T, K> : ConfigurationElementCollection where T : ConfigurationElement
    {
        protected abstract T CreateElement();
        protected abstract K GetKeyFromElement(T element);

        new public T this[int index]
        {
            get
            {
                // Yields null instead of throwing when the stored element is not a T.
                return BaseGet(index) as T;
            }
        }

        /// <summary>
        /// Iterates through configuration element collection and returns an enumerable. This iteration is needed because the built-in collection
        /// does not implement the generic IEnumerable.
        /// </summary>
        public IEnumerable<T> AsEnumerable()
        {
            List<T> elements = new List<T>();
            foreach (var item in this)
            {
                // The cast throws InvalidCastException if an element is not a T. The returned list
                // is a copy, so later changes to the collection do not show in it.
                elements.Add((T)item);
            }

            return elements;
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return CreateElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            var typedElement = element as T;
            if (typedElement != null)
            {
                return GetKeyFromElement(typedElement);
            }

            throw new ArgumentException(string.Format(CultureInfo.CurrentCulture, "The element is not an instance of '{0}'.", typeof(T).Name));
        }
    }
}
