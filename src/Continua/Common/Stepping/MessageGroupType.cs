/*
 * Two group kinds, Begin (0) and End (1); MessageGroup defaults to Begin.
 */
namespace Continua.Common.Stepping {

	public enum MessageGroupType {
		Begin = 0,
		End = 1
    }

}
