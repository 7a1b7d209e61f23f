/*
 * An empty data transfer object with no members.
 */
namespace Continua.Modules.Builds.Services.DataTransferObjects
{
	public class UserNotificationPreferenceDTO
	{
	}
}
