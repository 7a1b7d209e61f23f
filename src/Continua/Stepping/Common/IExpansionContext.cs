// ONLY put using statements for Common namespaces below this comment

namespace Continua.Stepping.Common
{
    /// <summary>
    /// Expands and validates variable values and expressions.
    /// </summary>
    public interface IExpansionContext
    {
        #region Public Methods

        /// <summary>
        /// Determines the variable namespace to use for a variable
        /// </summary>
        string ResolveVariableNameSpace(string variableName);

        // must return a tuple item 1 is true on success, item 2 is the error message
        (bool success, string errorMessage) ValidateSetVariableValues(string name, string value, bool settingServerVariable = false, bool appendOrIncrement = false, string regExPattern = null);

        /// <summary>
        /// The masked variants return values that keep secret parts hidden for logging.
        /// </summary>
        string ExpandSafeString(string value, string propertyName = null);
        MaskedString ExpandStringWithMask(string value, string propertyName = null);

        string[] ExpandSafeStrings(string[] values, string propertyName = null);
        MaskedString[] ExpandStringsWithMask(string[] lines, string propertyName = null);

        (bool success, string errorMessage) ValidateExpression(string text);

        #endregion
    }
}
