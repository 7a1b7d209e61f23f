namespace Continua.API.PlugIns
{
    /// <summary>
    /// Associate different PlugIn Properties
    /// </summary>
    public enum PlugInPropertyRuleEvaluationType
    {
        /// <summary>
        /// And rule evaluation
        /// </summary>
        And,
        /// <summary>
        /// or rule evaluation
        /// </summary>
        Or
    }
}
