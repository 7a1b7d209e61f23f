/*
 * Holds members registered at run time in two case-insensitive maps, one for current names and one
 * for deprecated names. Lookups search the current map first, so a name in both resolves to the
 * current member. Listing, enumeration and removal see only the current map. AddInHierarchy merges
 * a tree of hierarchical descriptors into a parent, reusing members already registered under the
 * same name and recursing through matching subtrees.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Continua.Shared.Descriptors
{
    public class DynamicDescriptor : ObjectDescriptor, IDynamicDescriptor
    {
        private readonly Dictionary<string, IDescriptor> _members;
        private readonly Dictionary<string, IDescriptor> _deprecatedMembers;

        public override IDescriptor Parent { get; set; }

        /// <summary>
        /// Visits only current members; deprecated ones are skipped.
        /// </summary>
        public void ForEach(Action<string, IDescriptor> action)
        {
            foreach (var d in _members)
            {
                action(d.Key, d.Value);
            }
        }

        public DynamicDescriptor()
        {
            _members = new Dictionary<string, IDescriptor>(StringComparer.OrdinalIgnoreCase);
            _deprecatedMembers = new Dictionary<string, IDescriptor>(StringComparer.OrdinalIgnoreCase);
        }

        public string DefaultMember { get; set; }

        /// <summary>
        /// Registering an existing name replaces its descriptor in the chosen map without touching
        /// the other map.
        /// </summary>
        public void RegisterMember(string name, IDescriptor descriptor, bool deprecated = false)
        {
            if (deprecated)
            {
                _deprecatedMembers[name] = descriptor;
            }
            else
            {
                _members[name] = descriptor;
            }
        }

        /// <summary>
        /// Only current members are removed. A deprecated member with the same name stays
        /// resolvable, and a missing name is ignored.
        /// </summary>
        public void RemoveMember(string name)
        {
            if (_members.ContainsKey(name))
            {
                _members.Remove(name);
            }
        }

        public override bool TryGetMember(string name, out IDescriptor descriptor)
        {
            if (_members.TryGetValue(name, out descriptor))
            {
                return true;
            }

            if (_deprecatedMembers.TryGetValue(name, out descriptor))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Does the same lookup as TryGetMember but can't be overridden, so AddInHierarchy checks
        /// the registered members even when a derived type changes TryGetMember.
        /// </summary>
        public bool TryGetRegisteredMember(string name, out IDescriptor descriptor)
        {
            if (_members.TryGetValue(name, out descriptor))
            {
                return true;
            }

            if (_deprecatedMembers.TryGetValue(name, out descriptor))
            {
                return true;
            }

            return false;
        }

        public override bool HasMembers()
        {
            return _members.Any() || _deprecatedMembers.Any();
        }

        /// <summary>
        /// Only a default member found in the current map supplies a value; otherwise the result is
        /// null.
        /// </summary>
        public override object GetValue()
        {
            if (!string.IsNullOrEmpty(DefaultMember) && _members.TryGetValue(DefaultMember, out IDescriptor defaultMember))
            {
                return defaultMember.GetValue();
            }

            return null;
        }

        public override IEnumerable<string> GetMemberNames()
        {
            return _members.Keys;
        }

        public override bool TryCoerce(string value, out IDescriptor descriptor)
        {
            descriptor = null;
            return false;
        }

        /// <summary>
        /// When no match is given and the parent has none, the new descriptor is registered and
        /// becomes its own match. Walking it then finds each child already registered on itself, so
        /// the recursion only sets DesignTime down the tree. With an existing DynamicDescriptor as
        /// the match, missing children are copied into it and matching ones are merged recursively.
        /// Only names from GetMemberNames are walked, so deprecated children are not merged.
        /// </summary>
        public static void AddInHierarchy(IDynamicDescriptor parentDescriptor, IHierarchicalDescriptor newHierarchicalDescriptor, bool designTime = false, 
            IDescriptor existingMatchingDescriptor = null)
        {
            if (existingMatchingDescriptor == null && !parentDescriptor.TryGetMember(newHierarchicalDescriptor.Name, out existingMatchingDescriptor))
            {
                parentDescriptor.RegisterMember(newHierarchicalDescriptor.Name, newHierarchicalDescriptor);
                existingMatchingDescriptor = newHierarchicalDescriptor;
            }

            var existingHierarchicDescriptor = existingMatchingDescriptor as DynamicDescriptor;
            if (existingHierarchicDescriptor == null) //if there is already a descriptor with the same name registered, but it is not a hierarchic one, just use the existing one and don't add anything (at least for now)
            {
                return;
            }

            // DesignTime is set on the incoming descriptor, not on the existing one it merges
            // into.
            newHierarchicalDescriptor.DesignTime = designTime;
            var memberNames = newHierarchicalDescriptor.GetMemberNames().ToArray();
            foreach (var sn in memberNames)
            {
                if (newHierarchicalDescriptor.TryGetMember(sn, out IDescriptor subNamespace))
                {
                    if (!existingHierarchicDescriptor.TryGetRegisteredMember(sn, out IDescriptor existingSubNamespace))
                    {
                        existingHierarchicDescriptor.RegisterMember(sn, subNamespace);
                        existingSubNamespace = subNamespace;
                    }

                    if (subNamespace is IHierarchicalDescriptor hierarchicSubNamespace)
                    {
                        AddInHierarchy(existingHierarchicDescriptor, hierarchicSubNamespace, designTime, existingSubNamespace);
                    }
                }
            }
        }
    }
}
