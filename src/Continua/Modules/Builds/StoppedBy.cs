/*
 * Names what stopped a build: user, action, error, or stage promotion timeout or cancellation.
 */
namespace Continua.Modules.Builds;

public enum StoppedBy
{
	User,
	Action,
	Error,
	StagePromotionTimeout,
	StagePromotionCancellation
}
