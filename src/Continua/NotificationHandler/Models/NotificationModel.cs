namespace Continua.NotificationHandler.Models
{
    /// <summary>
    /// Base of the notification models.
    /// </summary>
    public abstract class NotificationModel
    {
    }
}
