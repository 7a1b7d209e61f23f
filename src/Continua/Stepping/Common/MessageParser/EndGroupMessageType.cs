/*
 * Parses the message that closes a named group of log messages; the name is optional and stays
 * null when absent.
 */
using System.Collections.Generic;

namespace Continua.Stepping.Common.MessageParser
{
    public class EndGroupMessageType : MessageType
    {
        public string GroupName { get; private set; }

        public EndGroupMessageType(string raw)
            : base(raw)
        {
        }

        public override void ApplyParameters(Dictionary<string, string> parameters)
        {
            base.ApplyParameters(parameters);

            if (parameters.TryGetValue("name", out string name))
                GroupName = name;
        }
    }
}
