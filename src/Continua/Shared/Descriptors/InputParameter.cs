/*
 * Pairs a text Value with an IsString flag and has no behaviour.
 */
namespace Continua.Shared.Descriptors
{
    public class InputParameter
    {
        public string Value { get; set; }

        public bool IsString { get; set; }
    }
}
