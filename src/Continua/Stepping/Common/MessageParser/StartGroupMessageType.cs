/*
 * Reads the group name from a start-group service message; the name key is optional, so GroupName
 * stays null when it is absent.
 */
using System.Collections.Generic;
// ONLY put using statements for Common namespaces below this comment

namespace Continua.Stepping.Common.MessageParser
{
    public class StartGroupMessageType : MessageType
    {
        #region Override Methods

        public override void ApplyParameters(Dictionary<string, string> parameters)
        {
            base.ApplyParameters(parameters);

            // The name is stored as given, with no trimming or empty check.
            if (parameters.TryGetValue("name", out var name))
            {
                GroupName = name;
            }
        }

        #endregion

        #region Constructors

        public StartGroupMessageType(string raw)
            : base(raw)
        {
        }

        #endregion

        #region Properties

        public string GroupName { get; private set; }
        #endregion
    }
}
