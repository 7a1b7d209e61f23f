using System;
using System.Collections.Generic;
using Continua.Modules.Builds.Common;
using YamlDotNet.RepresentationModel;
using System.Linq;

namespace Continua.Modules.Builds.ImportExport.Import
{
    /// <summary>
    /// Configuration Condition import entity
    /// </summary>
    public class ImportedConfigurationCondition : ImportedEntity
    {
        /// <summary>Initializes a new instance of the <see cref="ImportedConfigurationCondition"/> class.</summary>
        public ImportedConfigurationCondition()
        {
            // The lists start empty so a node that leaves out "expressions" or
            // "sharedresourcelocks" yields empty collections rather than null.
            Expressions = new List<ImportedExpression>();
            SharedResourceLocks = new List<ImportedSharedResourceLock>();

            // Defaults come from a fresh ConfigurationCondition, so any key absent from the YAML
            // keeps the value the live entity would have.
            SetDefaults();
        }

        /// <summary>Initializes a new instance of the <see cref="ImportedConfigurationCondition" /> class.</summary>
        /// <param name="appliedTo">The applied to configuration or build</param>
        /// <param name="behaviour">The behaviour of the condition</param>
        /// <param name="enabled">Whether this condition is enabled</param>
        /// <param name="expressionLogic">The expression logic</param>
        /// <param name="holdSharedResourceLocksWhileWaitingPromotion">Determines whether shared resource locks will be held in place while waiting for a promotion</param>
        /// <param name="type">The type of condition</param>
        /// <param name="expressions">The expressions in this condition</param>
        /// <param name="sharedResourceLocks">The shared resource locks</param>
        public ImportedConfigurationCondition(string appliedTo, string behaviour, bool enabled, string expressionLogic,
            bool holdSharedResourceLocksWhileWaitingPromotion, string type, IList<ImportedExpression> expressions, IList<ImportedSharedResourceLock> sharedResourceLocks)
        {
            // This constructor skips SetDefaults, so CleanupBuildOnDiscard stays false and the
            // lists are exactly the ones passed in, which may be null.
            AppliedTo = appliedTo;
            Behaviour = behaviour;
            Enabled = enabled;
            ExpressionLogic = expressionLogic;
            HoldSharedResourceLocksWhileWaitingPromotion = holdSharedResourceLocksWhileWaitingPromotion;
            Type = type;
            Expressions = expressions;
            SharedResourceLocks = sharedResourceLocks;
        }

        /// <summary>Initializes a new instance of the <see cref="ImportedConfigurationCondition"/> class.</summary>
        /// <param name="conditionNode">The condition node.</param>
        /// <param name="importedDocument">import document</param>
        public ImportedConfigurationCondition(YamlMappingNode conditionNode, ImportedDocument importedDocument) : this()
        {
            // ImportedDocument must be set before Load, because the nested expression and lock
            // lists are built against it.
            ImportedDocument = importedDocument;
            Load(conditionNode);
        }

        private void SetDefaults()
        {
            var c = new ConfigurationCondition();
            // Enum values are kept as their names, so the import stays a string until it is mapped
            // back onto the entity.
            AppliedTo = Enum.GetName(typeof(ConfigurationConditionAppliedTo), c.AppliedTo);
            Behaviour = Enum.GetName(typeof(ConfigurationConditionBehaviour), c.Behaviour);
            Enabled = c.Enabled;
            ExpressionLogic = Enum.GetName(typeof(ConditionExpressionLogic), c.ExpressionLogic);
            HoldSharedResourceLocksWhileWaitingPromotion = c.HoldSharedResourceLocksWhileWaitingPromotion;
            Type = Enum.GetName(typeof(Continua.Modules.Builds.Common.Enums.ConfigurationQueueConditionType), c.Type);
            CleanupBuildOnDiscard = c.CleanupBuildOnDiscard;
        }

        /// <summary>Loads the specified node.</summary>
        /// <param name="conditionNode">The condition node.</param>
        public override void Load(YamlMappingNode conditionNode)
        {
            base.Load(conditionNode);

            // A null or empty node is not an error here; the instance keeps its defaults and Node
            // still records what was passed.
            if ((conditionNode == null) || (!conditionNode.Children.Any()))
            {
                return;
            }

            foreach (var child in conditionNode.Children)
            {
                // Determine which property is being loaded to decide whether  the child's value should be read as a Scalar or Mapping node type
                if (child.Key.NodeType == YamlNodeType.Scalar)
                {
                    var key = child.Key as YamlScalarNode;
                    if (key != null)
                    {
                        // Keys match case-insensitively, and unknown keys are ignored. A duplicate
                        // key is read again, so the last occurrence wins.
                        switch (key.Value.ToLower())
                        {
                            case "appliedto":
                                AppliedTo = child.Value.ToStringValue();
                                break;
                            case "behaviour":
                                Behaviour = child.Value.ToStringValue();
                                break;
                            case "enabled":
                                Enabled = child.Value.ToBooleanValue();
                                break;
                            case "expressionlogic":
                                ExpressionLogic = child.Value.ToStringValue();
                                break;
                            case "holdsharedresourcelockswhilewaitingpromotion":
                                HoldSharedResourceLocksWhileWaitingPromotion = child.Value.ToBooleanValue();
                                break;
                            case "type":
                                Type = child.Value.ToStringValue();
                                break;
                            case "expressions":
                                // A present key replaces the whole default list, so it does not
                                // append to it.
                                Expressions = child.Value.ToMappedChildNodeList<ImportedExpression>(ImportedDocument);
                                break;
                            case "sharedresourcelocks":
                                SharedResourceLocks = child.Value.ToMappedChildNodeList<ImportedSharedResourceLock>(ImportedDocument);
                                break;
                            case "cleanupbuildondiscard":
                                CleanupBuildOnDiscard = child.Value.ToBooleanValue();
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>Gets or sets what the condition is applied to.</summary>
        public string AppliedTo { get; set; }

        /// <summary>Gets or sets the condition behaviour.</summary>
        public string Behaviour { get; set; }

        /// <summary>Gets or sets a value indicating whether this instance is active.</summary>
        public bool Enabled { get; set; }

        /// <summary>Gets or sets the expression logic.</summary>
        public string ExpressionLogic { get; set; }

        /// <summary>Gets or sets a value indicating whether this instance holds shared resource Locks while waiting promotion.</summary>
        public bool HoldSharedResourceLocksWhileWaitingPromotion { get; set; }

        /// <summary>Gets or sets a value indicating whether this instance performs cleanup on discard.</summary>
        public bool CleanupBuildOnDiscard { get; set; }

        /// <summary>Gets or sets the type of condition.</summary>
        public string Type { get; set; }

        /// <summary>Gets or sets the expressions.</summary>
        public IList<ImportedExpression> Expressions { get; set; }

        /// <summary>Gets or sets the shared resource locks</summary>
        public IList<ImportedSharedResourceLock> SharedResourceLocks { get; set; }
    }
}
