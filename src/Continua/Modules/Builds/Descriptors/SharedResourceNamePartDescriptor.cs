using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Descriptors;
using Continua.Shared.Extensions;
using Continua.Shared.Exceptions;

namespace Continua.Modules.Builds.Descriptors
{
	/// <summary>
	/// Traverses a shared resource name searchng a dictionary of all the shared resources in the current context
	/// with for any namespaces.
	/// </summary>
	public class SharedResourceNamePartDescriptor : ObjectDescriptor
	{
		/// <summary>
		/// Keys are full dotted shared resource names, or the remaining suffix of them at deeper
		/// levels, each mapped to the label locks gathered under it.
		/// </summary>
		private readonly IDictionary<string, List<LabelLockCountDTO>> _sharedResources;

		public SharedResourceNamePartDescriptor(IDictionary<string, List<LabelLockCountDTO>> sharedResources)
		{
			_sharedResources = sharedResources;
		}

		public override bool TryGetMember(string name, out IDescriptor descriptor)
		{
			// Keyed by the part of the name after the first '.', so "Build.Agents.Linux" looked up
			// as "Build" adds "Agents.Linux".
			var results = new Dictionary<string, List<LabelLockCountDTO>>();
			if (_sharedResources != null)
			{
				foreach (string key in _sharedResources?.Keys)
				{
					// skip any empty entries
					if (string.IsNullOrWhiteSpace(key))
					{
						continue;
					}
					// check for any that exactly match the name requested
					string namespaceName = key.SplitOnFirstMatch(".", out string sharedResourceName);
					// Case-insensitive, so "build" and "Build" resolve to the same namespace.
					if (namespaceName.Equals(name, StringComparison.OrdinalIgnoreCase))
					{
						// get the list of Labels referenced by the shared resource
						var labels = _sharedResources[key];

						// if the remaining shared resource name is empty then we have found an exact match  - return a 
						// SharedResourceDescriptor for the matching shared resource
						if (string.IsNullOrWhiteSpace(sharedResourceName))
						{
							// An exact match returns at once, even if other keys share this name
							// as a namespace prefix.
							descriptor = new SharedResourceDescriptor(labels);
							return true;
						}
						// otherwise add it to our results for creating further descriptors at the next level
						if (results.ContainsKey(sharedResourceName))
						{
							// Two keys with the same remaining suffix but different case in the
							// namespace merge their label lists here.
							results[sharedResourceName].AddRange(labels);
						}
						else
						{
							results.Add(sharedResourceName, new List<LabelLockCountDTO>(labels));
						}
					}
				}
			}
			// if we have no results then given name is not valid so return false and null
			if (results.Count < 1)
			{
				descriptor = null;
				return false;
			}
			// otherwise return a new descriptor with our list of results
			descriptor = new SharedResourceNamePartDescriptor(results);
			return true;
		}

		public override bool HasMembers()
		{
			return true;
		}

		public override IDescriptor Parent { get; set; }

		public override object GetValue()
		{
			return null;
		}

		public override IEnumerable<string> GetMemberNames()
		{
			// Returns only the first segment of each key, deduplicated case-insensitively, so
			// "A.B" and "a.C" list one member "A".
			return _sharedResources.Select(x => {
				// get the next portion pull on the '.'
				return x.Key.SplitOnFirstMatch(".", out string namePart2);
			}).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
		}

		#region ObjectDescriptor
		public override bool TryCoerce(string value, out IDescriptor descriptor)
		{
			// no coercion rules defined so just return false
			descriptor = null;
			return false;
		}
		#endregion
	}
}
