/*
 * Exposes server details as query members: current local and UTC time, install path, host name and
 * web service URL, matched case-insensitively. Each lookup builds a new descriptor, so Now and
 * NowUtc reflect the moment of lookup rather than construction. The node's own value is the host
 * name passed in.
 */
using System;
using System.Collections.Generic;
using Continua.Shared.Constants;
using Continua.Shared.Extensions;

namespace Continua.Shared.Descriptors
{
    public class ServerDescriptor : StringValueDescriptor
    {
        private readonly long _serverOffset;
        private readonly bool _agentSide;
        private readonly string _hostUrl;
        private readonly string _hostName;
        /// <summary>
        /// The base receives the machine name, but GetValue returns _hostName, so the node's value
        /// is the host name given here.
        /// </summary>
        public ServerDescriptor(long serverOffset, bool agentSide, string hostUrl, string hostName) : base(Environment.MachineName)
        {
            _serverOffset = serverOffset;
            _agentSide = agentSide;
            _hostUrl = hostUrl;
            _hostName = hostName;
            Description = "Server details";
        }

        public override bool TryGetMember(string name, out IDescriptor descriptor)
        {
            switch (name.ToLower())
            {
                case "now":
                    var now = "The current date and time local to the server";
                    // On the agent side the server's clock offset is passed in as a tick count, so "Now"
                    // reflects server time rather than the agent's local clock. The default offset
                    // of 0 gives the agent's local time.
                    if(_agentSide)
                    {
                        // The offset counts 100-nanosecond ticks, so 36,000,000,000 moves Now
                        // forward by one hour.
                        var serverDateTime = DateTime.Now.AddTicks(_serverOffset);
                        descriptor = new DateTimeDescriptor(serverDateTime, true) {Description = now};
                    }
                    else
                    {
                        descriptor = new DateTimeDescriptor(DateTime.Now, true) { Description = now };
                    }
                    break;
                case "nowutc":
                    // UTC time ignores the server offset, even on the agent side.
                    descriptor = new DateTimeDescriptor(DateTime.UtcNow, false) { Description = "The date and time as UTC" };
                    break;
                case "installpath":
                    // InstallPath and Hostname get new descriptors on each lookup, just like the
                    // time members.
                    descriptor = new TextDescriptor(Constants.Constants.ApplicationDirectoryPath) { Description = "The Continua server install path" };
                    break;
                case "hostname":
                    descriptor = new TextDescriptor(_hostName) { Description = "The Continua server hostname" };
                    break;
                case "url":
                    descriptor = new TextDescriptor(_hostUrl) { Description = "The web service URL" };
                    break;
                default:
                    descriptor = null;
                    return false;
            }
            return true;
        }

        public override bool HasMembers()
        {
            return true;
        }

        public override IEnumerable<string> GetMemberNames()
        {
            // Names are in display case. Lookup lowercases the requested name, so any casing
            // resolves.
            return new List<string> { "Now", "NowUtc", "Hostname", "InstallPath", "Url" };
        }

        public override object GetValue()
        {
            return _hostName;
        }
    }
}
