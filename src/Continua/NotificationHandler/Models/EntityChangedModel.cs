namespace Continua.NotificationHandler.Models
{
    /// <summary>
    /// Base of the models of entity change notifications.
    /// </summary>
    public abstract class EntityChangedModel : NotificationModel
    {
        /// <summary>
        /// The kind of change, by name (Created, Updated, ...).
        /// </summary>
        public string ChangeType { get; set; }
    }
}
