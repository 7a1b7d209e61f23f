/*
 * Adds no members to VariableValueInfo; it only gives that type a separate name.
 */
namespace Continua.Stepping.Common
{
    public class BuildVariableValueInfo : VariableValueInfo
    {
        public BuildVariableValueInfo()
        {
        }
    }
}
