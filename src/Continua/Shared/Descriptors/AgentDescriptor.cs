/*
 * Exposes the current agent to queries as a descriptor with its host name, port, install path and
 * the current time, plus a shared Utils child. GetValue joins host and port, and names not handled
 * here fall through to the DynamicDescriptor base.
 */
using System.Collections.Generic;
using System.Linq;
using Continua.Shared.Constants;

namespace Continua.Shared.Descriptors
{
    public class AgentDescriptor : DynamicDescriptor
    {
        private readonly int _port;
        private readonly string _hostName;
        private readonly UtilsDescriptor _utils;

        /// <summary>
        /// With no arguments C# picks this constructor over the one with optional parameters, so
        /// host name stays null, port stays 0 and _utils is not created; only this constructor sets
        /// Description.
        /// </summary>
        public AgentDescriptor()
        {
            Description = "Details and properties of current agent";
        }

        /// <summary>
        /// Creates the Utils child once; every Utils lookup returns this same instance.
        /// </summary>
        public AgentDescriptor(string hostName = "", int port = 0)
        {
            _port = port;
            _hostName = hostName;
            _utils = new UtilsDescriptor();
            
        }

        #region Overrides of DynamicDescriptor

        public override bool TryGetMember(string name, out IDescriptor descriptor)
        {
            // Utils is matched before the switch, and GetMemberNames does not list it.
            if(name.ToLower() == "Utils".ToLower())
            {
                descriptor = _utils;
                return true;
            }
            
            switch (name.ToLower())
            {
                case "now":
                    // Now and NowUtc read the clock at lookup time, so each lookup gives a fresh
                    // value.
                    descriptor = new DateTimeDescriptor(System.DateTime.Now, true) { Description = "The current date and time local to the agent" };
                    return true;
                case "nowutc":
                    descriptor = new DateTimeDescriptor(System.DateTime.UtcNow, false) { Description = "The current date and time as UTC" };
                    return true;
                case "installpath":
                    descriptor = new TextDescriptor(Constants.Constants.ApplicationDirectoryPath) { Description = "The installation path of the agent" };
                    return true;
                case "port":
                    descriptor = new NumericDescriptor(_port) { Description = "The port number used for agent communication" };
                    return true;
                case "hostname":
                    descriptor = new TextDescriptor(_hostName) { Description = "The agent's host name" };
                    return true;
            }

            return base.TryGetMember(name, out descriptor);
        }

        #endregion
        #region Overrides of DynamicDescriptor
        public override object GetValue()
        {
            // E.g. host "build1" with port 9000 gives "build1:9000".
            return $"{_hostName}:{_port}";
        }

        public override bool HasMembers()
        {
            return true;
        }

        public override IEnumerable<string> GetMemberNames()
        {
            return new[] { "Port", "Hostname", "Now", "NowUtc", "InstallPath" }.Concat(base.GetMemberNames());
        }

        #endregion
    }
}
