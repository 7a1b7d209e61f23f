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
	/// SharedResourcesDescriptor represents access to the CheckedOutSharedResources property on the current build.
	/// </summary>
	public class SharedResourcesDescriptor : ObjectDescriptor
	{
		/// <summary>
		/// Set only by the build constructor; holds the locks actually acquired by the build.
		/// </summary>
		private readonly IDictionary<string, List<LabelLockCountDTO>> _sharedResources;
		/// <summary>
		/// Set only by the names constructor; when present it takes priority over acquired locks in
		/// lookups and member names.
		/// </summary>
		private readonly List<String> _availableSharedResources;

		/// <summary>
		/// Constructs an instance of SharedResourcesDescriptor
		/// </summary>
		protected SharedResourcesDescriptor()
		{
			// hidden constructor
		}

		/// <summary>
		/// Constructs an instance of SharedResourcesDescriptor
		/// </summary>
		/// <param name="build">The build whos shared resource labels are to reference.</param>
		public SharedResourcesDescriptor(BuildDTO build)
		{
			_sharedResources = build.AcquiredSharedResourceLabelLocks;
		}

		/// <summary>
		/// Constructs an instance of SharedResourcesDescriptor
		/// </summary>
		/// <param name="availableSharedResources">The a list of available shared resource names.</param>
		public SharedResourcesDescriptor(List<String> availableSharedResources)
		{
			_availableSharedResources = availableSharedResources;
		}

		#region Overrides of ObjectDescriptor

		/// <inheritdoc cref="ObjectDescriptor.TryGetMember" />
		public override bool TryGetMember(string name, out IDescriptor descriptor)
		{
			// Keyed by the suffix after the first '.', as in SharedResourceNamePartDescriptor.
			var results = new Dictionary<string, List<LabelLockCountDTO>>();
			if (_availableSharedResources != null)
			{
				foreach (string key in _availableSharedResources)
				{
					// skip any empty entries
					if (string.IsNullOrWhiteSpace(key))
					{
						continue;
					}

					// check for any that exactly match the name requested
					string namespaceName = key.SplitOnFirstMatch(".", out string sharedResourceName);
					// Available names carry no lock data, so each suffix gets an empty label list
					// and duplicates are added once.
					if (namespaceName.Equals(name, StringComparison.OrdinalIgnoreCase) && !results.ContainsKey(sharedResourceName))
					{
						// An empty list still counts as a result, letting the name resolve without
						// any acquired locks.
						results.Add(sharedResourceName, new List<LabelLockCountDTO>());
					}
				}
			}
			else if (_sharedResources != null)
			{
				foreach (string key in _sharedResources.Keys)
				{
					// skip any empty entries
					if (string.IsNullOrWhiteSpace(key))
					{
						continue;
					}

					// check for any that exactly match the name requested
					string namespaceName = key.SplitOnFirstMatch(".", out string sharedResourceName);
					if (namespaceName.Equals(name, StringComparison.OrdinalIgnoreCase))
					{
						// get the list of Labels referenced by the shared resource
						var labels = _sharedResources[key];

						// add it to our results for creating further descriptors at the next level
						if (results.ContainsKey(sharedResourceName))
						{
							// Suffixes that collide after a case-insensitive namespace match
							// combine their labels.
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

		/// <inheritdoc cref="Descriptor.GetValue" />
		public override object GetValue()
		{
			// Counts acquired resource entries; built from available names only, this is always 0.
			return _sharedResources?.Count ?? 0;
		}

		/// <inheritdoc cref="Descriptor.HasMembers" />
		public override bool HasMembers()
		{
			return true;
		}

		#endregion

		#region Overrides of ObjectDescriptor

		/// <inheritdoc cref="Descriptor.Parent" />
		public override IDescriptor Parent { get; set; }

		#region Overrides of ObjectDescriptor

		/// <inheritdoc cref="Descriptor.GetMemberNames()" />
		public override IEnumerable<string> GetMemberNames()
		{
			// Prefers available names, then acquired keys, then an empty list, so it never returns
			// null.
			return (_availableSharedResources ?? _sharedResources?.Keys.ToList()??new List<string>()).Select(x => {
				// get the next portion pull on the '.'
				return x.SplitOnFirstMatch(".", out string namePart2);
			}).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
		}


		#endregion

		#endregion

		#region Overrides of ObjectDescriptor

		/// <inheritdoc cref="Descriptor.TryCoerce" />
		public override bool TryCoerce(string value, out IDescriptor descriptor)
		{
			// no coercion rules defined so just return false
			descriptor = null;
			return false;
		}

		#endregion
	}
}
