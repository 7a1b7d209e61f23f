/*
 * Pairs a collection item with a property map that queries read by name.
 */
using System;
using System.Collections.Generic;

namespace Continua.Modules.Builds.Descriptors
{
	public interface ICollectionItemDetails<T>
	{
		T Object { get; }
		IDictionary<string, object> Properties { get; }
	}
}
