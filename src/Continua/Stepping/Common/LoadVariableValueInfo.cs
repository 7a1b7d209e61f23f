namespace Continua.Stepping.Common
{
    /// <summary>
    /// Options for loading a variable value.
    /// </summary>
    public class LoadVariableValueInfo
    {
        public bool SkipIfNotDefined { get; set; }

        /// <summary>
        /// Controls whether the value of the variable should have variables expanded
        /// </summary>
        public bool ExpandExpressions { get; set; }

        /// <summary>
        /// Cotrols whether hidden agent variables should be included
        /// </summary>
        public bool SkipAgentVariable { get; set; }

        /// <summary>
        /// Controls whether a lock should be taken on the build for write purposes
        /// </summary>
        public bool AcquireBuildWriteLock { get; set; }

        /// <summary>
        /// Controls when locks should be released if AcquireBuildWriteLock is true
        /// </summary>
        public bool ReleaseLockOnStageEnd { get; set; }
    }
}
