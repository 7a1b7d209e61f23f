using Continua.Core.EntityInterfaces;

namespace Continua.ActivityStream
{
    /// <summary>
    /// Records what was done to an entity in the activity stream; the message is formatted with
    /// the arguments, which may be activity links (Link.Tag).
    /// </summary>
    public interface IActivityStreamManager
    {
        void Record(IEntity entity, ISecurable securable, string action, string message, params object[] args);

        void Record(IEntity entity, IEntity parent, ISecurable securable, string action, string message, params object[] args);
    }
}
