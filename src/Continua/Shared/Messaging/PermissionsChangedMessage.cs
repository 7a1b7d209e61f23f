/*
 * Carries no data; publishing it only signals a permissions change.
 */
namespace Continua.Shared.Messaging
{
    public class PermissionsChangedMessage : IMessage
    {
        public PermissionsChangedMessage() { }
    }
}
