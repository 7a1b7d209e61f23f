using System;

namespace Continua.Modules.Builds.Common {
    /// <summary>
    /// Defines a rule operation used to map agent paths to server paths and vice versa.
    /// </summary>
    [Serializable]
    public enum RuleOperator {
        /// <summary>
        /// The agent path is flattend into the server path.
        /// </summary>
        STAFlatten,

        /// <summary>
        /// The agent path is preserved in the server path.
        /// </summary>
        STAPreserve,

        /// <summary>
        /// The server path is cleaned first and then the agent path is flattened into it.
        /// </summary>
        STACleanThenFlatten,

        /// <summary>
        /// The server path is cleaned first and then the agent path is preserved in it.
        /// </summary>
        STACleanThenPreserve,

        /// <summary>
        /// The server path is flattened into the agent path.
        /// </summary>
        ATSFlatten,

        /// <summary>
        /// The server path is preserved in the agent path.
        /// </summary>
        ATSPreserve,

        /// <summary>
        /// The agent path is cleaned first and then the server path is flattened into it.
        /// </summary>
        ATSCleanThenFlatten,

        /// <summary>
        /// The agent path is cleaned first and then the server path is preserved in it.
        /// </summary>
        ATSCleanThenPreserve,

        /// <summary>
        /// An invalid rule operator.
        /// </summary>
        Invalid
    }
}
