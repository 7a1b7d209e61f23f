/*
 * Top-level descriptor that adds Server and Utils members, matched in any letter case, ahead of
 * the members of the DynamicDescriptor base. It lists those two names after the base names. Both
 * descriptors are built once in the constructor, and the same instances are returned on every
 * lookup.
 */
using System.Collections.Generic;

namespace Continua.Shared.Descriptors
{
    public class RootDescriptor : DynamicDescriptor
    {
        private readonly ServerDescriptor _server;
        private readonly UtilsDescriptor _utils;
        public RootDescriptor(long serverOffset = 0, string hostUrl = "", string hostName = "", bool agentSide = false)
        {
            _server = new ServerDescriptor(serverOffset, agentSide, hostUrl, hostName);
            _utils = new UtilsDescriptor();
        }

        public override bool TryGetMember(string name, out IDescriptor descriptor)
        {
            // Checked before the base lookup, so a base member named Server or Utils, in any case,
            // is never reached.
            if (name.ToLower() == "Server".ToLower())
            {
                descriptor = _server;
                return true;
            }

            if (name.ToLower() == "Utils".ToLower())
            {
                descriptor = _utils;
                return true;
            }

            return base.TryGetMember(name, out descriptor);
        }

        public override bool HasMembers()
        {
            return true;
        }

        public override IEnumerable<string> GetMemberNames()
        {
            var names = new List<string>(base.GetMemberNames());
            names.AddRange(new[] { "Server", "Utils" });
            return names;
        }
    }
}
