namespace Continua.Modules.Builds
{
    using Continua.Modules.Builds.Common;
    using Continua.Modules.Builds.Common.Enums;
    using Continua.Modules.Builds.SharedResourceLocks;
    using System;
    using System.Collections.Generic;
    using Shared.Expressions;

    /// <summary>
    /// Configuration condition
    /// </summary>
    public class ConfigurationCondition
    {
        /// <summary>
        /// The collections start empty and non-null, so Copy and callers can add to them without
        /// null checks. The default logic is And.
        /// </summary>
        public ConfigurationCondition()
        {
            // NHibernate needs these to be initialised here to ensure entity object can be tracked.
            this.Expressions = new List<Expression>();

            this.SharedResourceLocks = new List<ConfigurationSharedResourceLock>();

            this.ExpressionLogic = ConditionExpressionLogic.And;
        }

        /// <summary>
        /// Gets and sets the unique id for the object in containing Content Item data
        /// </summary>
        public virtual Guid Id { get; set; }

        /// <summary>
        /// Indicates whether this node is currently enabled
        /// </summary>
        public virtual bool Enabled { get; set; }

        /// <summary>
        /// Gets and sets the sub-expressions.
        /// </summary>
        /// <value>Collection of(own and child) expressions</value>
        public virtual IList<Expression> Expressions { get; set; }

        /// <summary>
        /// Gets and sets the expression logic to apply to the conditional statement
        /// </summary>
        public virtual ConditionExpressionLogic ExpressionLogic { get; set; }

        public virtual ConfigurationConditionBehaviour Behaviour { get; set; }

        public virtual ConfigurationConditionAppliedTo AppliedTo { get; set; }

        public virtual ConfigurationQueueConditionType Type { get; set; }

        /// <summary>
        /// Gets and sets a flag indicating whether the build will hold its shared resource locks while waiting to be promoted from the build queue.
        /// </summary>
        public virtual bool HoldSharedResourceLocksWhileWaitingPromotion { get; set; }

        /// <summary>
        /// Gets and sets the collection of shared resource locks.
        /// </summary>
        public virtual IList<ConfigurationSharedResourceLock> SharedResourceLocks { get; set; }

        /// <summary>
        /// Gets or sets a flag indicating whether to clean up the project folder on this synchronisation.
        /// </summary>
        public virtual bool CleanupBuildOnDiscard { get; set; }

        /// <summary>
        /// Creates a deep copy of the configuration condition and its expressions.
        /// </summary>
        /// <returns>
        /// The configuration condition
        /// </returns>
        public virtual ConfigurationCondition Copy()
        {
            // The plain settings are copied by value. Id is not copied, so the copy keeps
            // default(Guid) until it is assigned.
            var copyConfigurationCondition = new ConfigurationCondition()
            {
                Behaviour = this.Behaviour,
                AppliedTo = this.AppliedTo,
                ExpressionLogic = this.ExpressionLogic,
                Type = this.Type,
                Enabled = this.Enabled,
                CleanupBuildOnDiscard = this.CleanupBuildOnDiscard,
                HoldSharedResourceLocksWhileWaitingPromotion = this.HoldSharedResourceLocksWhileWaitingPromotion
            };

            // Each expression is copied through its own Copy method, so the clone does not share
            // expression objects with this instance.
            foreach (var expression in this.Expressions)
            {
                copyConfigurationCondition.Expressions.Add(expression.Copy());
            }

            // Each lock is copied against the new condition, so the copied locks refer to the copy
            // rather than to this instance.
            foreach (var sharedResourceLock in this.SharedResourceLocks)
            {
                copyConfigurationCondition.SharedResourceLocks.Add(sharedResourceLock.Copy(copyConfigurationCondition));
            }

            return copyConfigurationCondition;
        }
    }
}
