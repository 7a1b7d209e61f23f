namespace Continua.Modules.Builds.Common
{
    using System.Collections.Generic;

    /// <summary>
    /// Text for artifact rule messages and viewer types
    /// </summary>
    public static class ArtifactRuleMessage
    {
        /// <summary>
        /// Dictionary containing ArtifactMessage string values for ArtifactRuleMessages enum
        /// </summary>
        public static IDictionary<ArtifactRuleMessages, string> ArtifactMessage = new Dictionary<ArtifactRuleMessages, string>
        {
            { ArtifactRuleMessages.InvalidViewerType, "Viewer Type specified does not exist" },
            { ArtifactRuleMessages.ViewerTypeNotSpecified, "Viewer Type not specified" },
            { ArtifactRuleMessages.DoubleColonArchiveRule, "Archive rule contains more than one colon separator" },
            { ArtifactRuleMessages.UnsupportedArchiveType, "The left side of the archive rule does not end with a zip extension. Only zip archives are supported" },
            { ArtifactRuleMessages.MissingArchive, "The left side of the archive rule is empty" },
            { ArtifactRuleMessages.TwoOperators, "The archive rule contains two operators" },
            { ArtifactRuleMessages.NoOperator, "The archive rule does not contain an operator" },
            { ArtifactRuleMessages.InvalidArchiveDestinationPath, "The archive rule destination path contains invalid path characters" },
            { ArtifactRuleMessages.InvalidArchiveFilter, "The archive rule filter contains invalid characters" },
            { ArtifactRuleMessages.InvalidOperator, "The archive rule operator must point from left to right" },
            { ArtifactRuleMessages.InvalidPattern, "Invalid source pattern" },
        };

        /// <summary>
        /// Dictionary containing ViewerTypes string values for ArtifactViewerTypes enum
        /// </summary>
        public static IDictionary<ArtifactViewerTypes, string> ViewerTypes = new Dictionary<ArtifactViewerTypes, string>
        {
            { ArtifactViewerTypes.Nunit, "nunit" },
            { ArtifactViewerTypes.Image,"image" },
            { ArtifactViewerTypes.Variable,"variable" },
            { ArtifactViewerTypes.Text, "text" }
        };
    }
}
