using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Continua.Shared
{
    /// <summary>
    /// Copies a TSource into a TDestination with the action given to Configure, which each module
    /// calls once for every pair it maps.
    /// </summary>
    public static class Mapping<TSource, TDestination>
    {
        private static Action<TSource, TDestination> _map;

        public static void Configure(Action<TSource, TDestination> map)
        {
            _map = map;
            Mapping.Register(typeof(TSource), typeof(TDestination), (source, destination) => map((TSource)source, (TDestination)destination));
        }

        /// <summary>
        /// A new TDestination filled from source; null for a null source.
        /// </summary>
        public static TDestination Map(TSource source)
        {
            return Map(source, (Action<TSource, TDestination>)null);
        }

        /// <summary>
        /// As Map(source), then hands both to afterMap.
        /// </summary>
        public static TDestination Map(TSource source, Action<TSource, TDestination> afterMap)
        {
            if (source == null)
            {
                return default(TDestination);
            }

            var destination = Map(source, Activator.CreateInstance<TDestination>());
            afterMap?.Invoke(source, destination);
            return destination;
        }

        /// <summary>
        /// Fills an existing destination from source.
        /// </summary>
        public static TDestination Map(TSource source, TDestination destination)
        {
            if (_map == null)
            {
                throw new InvalidOperationException($"No mapping from {typeof(TSource).Name} to {typeof(TDestination).Name} has been configured.");
            }

            _map(source, destination);
            return destination;
        }

        public static List<TDestination> Map(IEnumerable<TSource> sources)
        {
            return Map(sources, (Action<TSource, TDestination>)null);
        }

        /// <summary>
        /// Maps each item; a null list gives an empty one.
        /// </summary>
        public static List<TDestination> Map(IEnumerable<TSource> sources, Action<TSource, TDestination> afterMap)
        {
            return sources == null ? new List<TDestination>() : sources.Select(s => Map(s, afterMap)).ToList();
        }

        /// <summary>
        /// Adds the mapped items to destination, keeping what it already holds.
        /// </summary>
        public static void Map(IEnumerable<TSource> sources, ICollection<TDestination> destination)
        {
            foreach (var item in Map(sources))
            {
                destination.Add(item);
            }
        }
    }

    /// <summary>
    /// The configured mappings by type pair, for mapping objects whose type is known only at run
    /// time.
    /// </summary>
    public static class Mapping
    {
        private static readonly Dictionary<Tuple<Type, Type>, Action<object, object>> _maps = new Dictionary<Tuple<Type, Type>, Action<object, object>>();

        internal static void Register(Type sourceType, Type destinationType, Action<object, object> map)
        {
            lock (_maps)
            {
                _maps[Tuple.Create(sourceType, destinationType)] = map;
            }
        }

        /// <summary>
        /// A new destinationType filled from source, using the mapping configured for the source's
        /// type or the nearest of its base types and interfaces (e.g. for a proxy of an entity).
        /// </summary>
        public static object Map(object source, Type destinationType)
        {
            if (source == null)
            {
                return null;
            }

            var sourceTypes = new List<Type>();
            for (var type = source.GetType(); type != null; type = type.BaseType)
            {
                sourceTypes.Add(type);
            }
            sourceTypes.AddRange(source.GetType().GetInterfaces());

            Action<object, object> map = null;
            lock (_maps)
            {
                foreach (var sourceType in sourceTypes)
                {
                    if (_maps.TryGetValue(Tuple.Create(sourceType, destinationType), out map))
                    {
                        break;
                    }
                }
            }

            if (map == null)
            {
                throw new InvalidOperationException($"No mapping from {source.GetType().Name} to {destinationType.Name} has been configured.");
            }

            var destination = Activator.CreateInstance(destinationType);
            map(source, destination);
            return destination;
        }
    }

    public static class MappingExtensions
    {
        public static List<TDestination> Map<TSource, TDestination>(this IEnumerable<TSource> sources)
        {
            return Mapping<TSource, TDestination>.Map(sources);
        }

        /// <summary>
        /// Maps the object by its run-time type, then hands both to afterMap.
        /// </summary>
        public static TDestination Map<TDestination>(this object source, Action<object, TDestination> afterMap = null)
        {
            var destination = (TDestination)Mapping.Map(source, typeof(TDestination));
            if (source != null)
            {
                afterMap?.Invoke(source, destination);
            }
            return destination;
        }

        /// <summary>
        /// Maps each item by its run-time type; a null list gives an empty one.
        /// </summary>
        public static List<TDestination> Map<TDestination>(this IEnumerable sources, Action<object, TDestination> afterMap = null)
        {
            return sources == null ? new List<TDestination>() : sources.Cast<object>().Select(s => s.Map<TDestination>(afterMap)).ToList();
        }
    }
}
