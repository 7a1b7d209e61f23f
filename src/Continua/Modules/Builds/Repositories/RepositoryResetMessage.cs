/*
 * Wraps one repository Guid in an IMessage object, set once by the constructor.
 */
using System;
using Continua.Shared.Messaging;

namespace Continua.Modules.Builds.Repositories
{
    public class RepositoryResetMessage : IMessage
    {
        #region Constructors
        public RepositoryResetMessage(Guid repoId)
        {
            RepositoryId = repoId;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Protected setter: only this class or its subclasses can change the id after
        /// construction.
        /// </summary>
        public Guid RepositoryId { get; protected set; }
        #endregion
    }
}
