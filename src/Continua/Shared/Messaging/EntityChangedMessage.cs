/*
 * Defines the entity-change messages and a helper that turns an old and a new enabled flag into an
 * EnableChangeType. EntityChangedMessage carries the entity id, the kind of change, the enable
 * change and a name, all set only through its constructor. The generic form adds only the type
 * parameter, which gives each entity type a distinct message type for the broker to route on.
 */
using System;

namespace Continua.Shared.Messaging
{
    public class EnabledChangeTypeFactory
    {
        /// <summary>
        /// A null newValue means no value was supplied: From(true, null) gives None, From(true,
        /// false) gives Disabled, and From(false, true) gives Enabled.
        /// </summary>
        public static EnableChangeType From(bool current, bool? newValue)
        {
            if (!newValue.HasValue || (current == newValue.Value))
            {
                return EnableChangeType.None;
            }

            return newValue.Value ? EnableChangeType.Enabled : EnableChangeType.Disabled;
        }
        public static EnableChangeType From(bool current, bool newValue)
        {
            if (current == newValue)
            {
                return EnableChangeType.None;
            }

            return newValue ? EnableChangeType.Enabled : EnableChangeType.Disabled;
        }
    }

    public class EntityChangedMessage : IMessage
    {
        #region Constructors

        public EntityChangedMessage()
        {
        }

        public EntityChangedMessage(Guid id, ChangeType change, EnableChangeType enableChanged = EnableChangeType.None, string name = "")
        {
            Id = id;
            Change = change;
            EnableChange = enableChanged;
            Name = name;
        }

        #endregion Constructors

        #region Properties

        public ChangeType Change { get; private set; }

        public EnableChangeType EnableChange { get; private set; }

        public Guid Id { get; private set; }

        public string Name { get; private set; }

        #endregion Properties
    }

    public class EntityChangedMessage<T> : NHibernateEntityChangedMessage
    {
        #region Constructors

        public EntityChangedMessage()
        {
        }

        public EntityChangedMessage(Guid id, ChangeType change, EnableChangeType enableChanged = EnableChangeType.None, string name = "")
            : base(id, change, enableChanged: enableChanged, name: name)
        {
        }

        #endregion Constructors
    }
}
