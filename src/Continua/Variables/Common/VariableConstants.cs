namespace Continua.Variables.Common
{
    /// <summary>
    /// Placeholders that stand for a protected value: the mask shown instead of it, and the marker
    /// a copy carries in place of a value that was not copied.
    /// </summary>
    public static class VariableConstants
    {
        public const string RestrictedValueMask = "**********";
        public const string NotCopiedValue = "_ʘʘ_(Not Copied)_ʘʘ_";
    }
}
