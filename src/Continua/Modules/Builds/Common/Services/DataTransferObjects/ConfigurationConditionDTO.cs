/*
 * Describes one condition on a configuration: its behaviour, what it applies to, a list of
 * expressions with a logic setting, a type, shared resource locks and flags. The constructor
 * creates empty Expressions and SharedResourceLocks lists, so code that builds a condition can add
 * to them directly. All other members start at their defaults.
 */
using System;
using Continua.Common.Expressions.DataTransferObjects;
using Continua.Modules.Builds.Common.Enums;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Continua.Common.SharedResources;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    [DataContract]
    public class ConfigurationConditionDTO
    {
        public ConfigurationConditionDTO()
        {
            Expressions = new List<ExpressionDTO>();
            SharedResourceLocks = new List<SharedResourceLockDTO>();
        }
        
        [DataMember(Order = 1)]
        public Guid Id
        {
            get;
            set;
        }

        [DataMember(Order = 2)]
        public ConfigurationConditionBehaviour Behaviour
        {
            get;
            set;
        }

        /// <summary>
        /// No member uses Order 3. The numbers only sort members, so the gap changes nothing in the
        /// serialized form.
        /// </summary>
        [DataMember(Order = 4)]
        public ConfigurationConditionAppliedTo AppliedTo
        {
            get;
            set;
        }

        [DataMember(Order = 5)]
        public IList<ExpressionDTO> Expressions
        {
            get;
            set;
        }

        [DataMember(Order = 6)]
        public ConditionExpressionLogic ExpressionLogic
        {
            get;
            set;
        }

        [DataMember(Order = 7)]
        public ConfigurationQueueConditionType Type
        {
            get; 
            set;
        }
        
        [DataMember(Order = 8)]
        public bool HoldSharedResourceLocksWhileWaitingPromotion
        {
            get; 
            set;
        }
        
        [DataMember(Order = 9)]
        public IList<SharedResourceLockDTO> SharedResourceLocks
        {
            get; 
            set;
        }

        /// <summary>
        /// Defaults to false, so a condition created in code stays disabled until this is set;
        /// CleanupBuildOnDiscard also starts false.
        /// </summary>
        [DataMember(Order = 10)]
        public bool Enabled
        {
            get; 
            set;
        }

        [DataMember(Order = 11)]
        public bool CleanupBuildOnDiscard
        {
            get;
            set;
        }
    }
}
