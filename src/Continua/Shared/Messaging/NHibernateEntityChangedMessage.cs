using System;

namespace Continua.Shared.Messaging
{
    /*
     * For entities that NHibernate manage, because NHiberntate will be the one performing the actual changes, we don't need
     * to indicate in the NHibernateEntityChangedMessage what the ChangeType is as we won't be doing an update with the database.
     */

    public class NHibernateEntityChangedMessage : EntityChangedMessage, IMessage
    {
        #region Constructors

        public NHibernateEntityChangedMessage()
        {
        }

        /// <summary>
        /// noOldState and isTypeChange default to false. The remaining arguments are passed
        /// straight to EntityChangedMessage.
        /// </summary>
        public NHibernateEntityChangedMessage(Guid id, ChangeType change, EnableChangeType enableChanged = EnableChangeType.None, bool noOldState = false, string name = "", bool isTypeChange = false)
            : base(id, change, enableChanged, name)
        {
            NoOldState = noOldState;
            IsTypeChange = isTypeChange;
        }

        #endregion Constructors

        #region Properties

        public bool NoOldState { get; private set; }

        public bool IsTypeChange { get; private set; }

        #endregion Properties
    }

    /// <summary>
    /// The type argument is not used in the body; it only makes each T its own subscription key.
    /// </summary>
    public class NHibernateEntityChangedMessage<T> : NHibernateEntityChangedMessage
    {
        #region Constructors

        public NHibernateEntityChangedMessage()
        {
        }

        public NHibernateEntityChangedMessage(Guid id, ChangeType change, EnableChangeType enableChanged = EnableChangeType.None, bool noOldState = false, string name = "", bool isTypeChange = false)
            : base(id, change, enableChanged, noOldState, name, isTypeChange)
        {
        }

        #endregion Constructors
    }
}
