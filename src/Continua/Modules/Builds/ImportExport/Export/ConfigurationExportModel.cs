/*
 * Defines the shape of a build configuration written out as YAML with YamlDotNet. The serializer
 * walks the public properties of ConfigurationExportModel, skips those marked YamlIgnore, and
 * descends into each ConfigurationConditionExportModel in Conditions the same way. Neither class
 * holds logic, so the attributes alone decide what appears in the output.
 */
using System;
using System.Collections.Generic;
using Continua.Common.Services.DataTransferObjects;
using Continua.Common.SharedResources;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Common.Expressions.DataTransferObjects;
using YamlDotNet.Serialization;

namespace Continua.Modules.Builds.ImportExport.Export
{
    /// <summary>
    /// Only Behaviour, AppliedTo, ExpressionLogic and Enabled are written for a condition; every
    /// other property here is marked YamlIgnore.
    /// </summary>
    public class ConfigurationConditionExportModel
    {
        /// <summary>
        /// A public parameterless constructor lets YamlDotNet's default object factory create
        /// instances when reading YAML back.
        /// </summary>
        public ConfigurationConditionExportModel()
        {
        }

        [YamlMember] 
        public ConfigurationConditionBehaviour Behaviour { get; set; }

        [YamlIgnore]
        public bool AccumulateChanges { get; set; }

        [YamlMember]
        public ConfigurationConditionAppliedTo AppliedTo { get; set; }

        /// <summary>
        /// Expressions and the shared resource settings below stay on the model but are excluded
        /// from the YAML.
        /// </summary>
        [YamlIgnore]
        public IList<ExpressionDTO> Expressions { get; set; }

        [YamlMember]
        public ConditionExpressionLogic ExpressionLogic { get; set; }

        [YamlIgnore]
        public Common.Enums.ConfigurationQueueConditionType Type { get; set; }

        [YamlIgnore]
        public bool HoldSharedResourceLocksWhileWaitingPromotion { get; set; }

        [YamlIgnore]
        public IList<SharedResourceLockDTO> SharedResourceLocks { get; set; }

        [YamlMember]
        public bool? Enabled { get; set; }
    }

    /// <summary>
    /// Properties with no attribute, such as Name, Description and the button flags, are still
    /// written, because YamlDotNet serializes public properties by default.
    /// </summary>
    public class ConfigurationExportModel
    {
        public ConfigurationExportModel()
        {
        }

        /// <summary>
        /// Identity, permissions, project links, statistics and the definition collections are all
        /// excluded, so the output holds only scalar settings and Conditions.
        /// </summary>
        [YamlIgnore] 
        public IList<PermissionDTO> Permissions { get; set; }
        [YamlIgnore] 
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string VersionFormat { get; set; }
        [YamlIgnore]
        public SecurableEntityDTO Project { get; set; }
        [YamlIgnore]
        public int? Version { get; set; }
        public bool? Enabled { get; set; }
        [YamlIgnore]
        public ConfigurationStatisticsDTO Statistics { get; set; }
        public IList<ConfigurationConditionExportModel> Conditions { get; set; }
        [YamlIgnore]
        public IList<TriggerDTO> Triggers { get; set; }
        [YamlIgnore]
        public IList<EntityDTO> Repositories { get; set; }
        [YamlIgnore]
        public IList<BuildEventHandlerDTO> BuildEventHandlers { get; set; }
        [YamlIgnore]
        public IList<StageDefinitionDTO> Stages { get; set; }
        [YamlIgnore]
        public IList<ConfigurationVariableDTO> Variables { get; set; }
        [YamlIgnore]
        public IList<BuildReportDefinitionDTO> BuildReportDefinitions { get; set; }
        public bool EnableQueueBuildButton { get; set; }
        public bool EnableQuickStartBuildButton { get; set; }
        public BuildChangesetAssociationOptions DefaultChangesetAssociation { get; set; }
        public bool DecrementBuildNumberOnDiscard { get; set; }
        /// <summary>
        /// Of the project-level values, only ProjectDecrementBuildNumberOnDiscard is written; the
        /// format and version are ignored.
        /// </summary>
        [YamlIgnore]
        public string ProjectVersionFormat { get; set; }
        [YamlIgnore]
        public int? ProjectVersion { get; set; }
        [YamlMember] 
        public bool ProjectDecrementBuildNumberOnDiscard { get; set; }
        [YamlMember]
        public bool DefaultForceRepositoryCheck { get; set; }
        [YamlMember]
        public bool AccumulateChangesWhileCheckingConditions { get; set; }
        [YamlMember]
        public bool EnableRequeueBuildButton { get; set; }
    }
}
