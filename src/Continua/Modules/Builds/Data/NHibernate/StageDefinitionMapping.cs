/*
 * Maps stage definitions, each tied to a project and a configuration version, into
 * builds_stagedefinition with read-write second-level caching. Promote, skip, agent-requirement
 * and gate conditions are stored as value components in their own tables and live and die with the
 * stage. Shared resource locks are separate entities owned through an inverse collection. Each
 * condition list has a matching Logic column stored beside it.
 */
using Continua.Core.Entities;
using Continua.Modules.Builds.SharedResourceLocks;
using Continua.Shared.Constants;
using Database = Continua.Shared.Constants.Database;
using Continua.Shared.Expressions;
using FluentNHibernate.Mapping;

namespace Continua.Modules.Builds.Data.NHibernate
{
  internal class StageDefinitionMapping : ClassMap<StageDefinition>
  {
    public StageDefinitionMapping()
    {
      Table(Database.TableNames.EscapeTableName("builds_stagedefinition"));

      this.Cache.ReadWrite().IncludeNonLazy();

      Id(x => x.Id).GeneratedBy.GuidComb();
      Map(x => x.Name).Not.Nullable().Length(128);
      Map(x => x.Description).Length(256);
      Map(x => x.AutomaticallyPromote);
      Map(x => x.Enabled);
      Map(x => x.RequeueEnabled);
      Map(x => x.ArtifactRules).Not.Nullable().Length(10240);
      Map(x => x.WorkspaceRules).Not.Nullable().Length(10240);
      Map(x => x.WorkspaceRepositoryRules).Not.Nullable().Length(10240);
      Map(x => x.StageOrder);
      Map(x => x.AutomaticTimeoutStagePromotionDuration);
      Map(x => x.AutomaticallyTimeoutStagePromotion);
      Map(x => x.StageEditId);
      References(x => x.Project).Not.Nullable();
      // Cascade.None leaves the configuration version untouched when the stage is saved, so it
      // must already be persisted.
      References(x => x.ConfigurationVersion).Column("configurationversionid").Not.Nullable().Cascade.None();
      // Actions may hold up to 1024 * 1024 * 10 = 10,485,760 characters.
      Map(x => x.Actions).Length(1024 * 1024 * 10).Nullable();
      Map(x => x.LogWorkspaceFiles).Not.Nullable();
      Map(x => x.LogRepositoryFiles).Not.Nullable();
      Map(x => x.LogArtifactFiles).Not.Nullable();
      Map(x => x.RegisterArtifactsForResults).Not.Nullable();

      // Component elements have no id of their own, so NHibernate rewrites a stage's rows in this
      // table when the list changes; Left and Right go to LeftValue and RightValue, avoiding the
      // SQL keywords LEFT and RIGHT as column names.
      HasMany(x => x.PromoteConditions).Table("builds_stagedefinitionpromotecondition").Cascade.AllDeleteOrphan()
        .Component(c =>
        {
          c.Map(x => x.Left).Column("LeftValue").Length(1024).Not.Nullable();
          c.Map(x => x.Operator).Not.Nullable();
          c.Map(x => x.Right).Column("RightValue").Length(1024).Nullable();
        });
      HasMany(x => x.SkipConditions).Table("builds_stagedefinitionskipcondition").Cascade.AllDeleteOrphan()
        .Component(c =>
        {
          c.Map(x => x.Left).Column("LeftValue").Length(1024).Not.Nullable();
          c.Map(x => x.Operator).Not.Nullable();
          c.Map(x => x.Right).Column("RightValue").Length(1024).Nullable();
        });

      HasMany(x => x.AgentRequirements).Table("builds_stagedefinitionversionrequirement").Cascade.AllDeleteOrphan()
        .Component(c =>
        {
          c.Map(x => x.Left).Column("LeftValue").Length(1024).Not.Nullable();
          c.Map(x => x.Operator).Not.Nullable();
          c.Map(x => x.Right).Column("RightValue").Length(1024).Nullable();
        });

      HasMany(x => x.GateConditions).Table("builds_stagedefinitionversiongatecondition").Cascade.AllDeleteOrphan()
        .Component(c =>
        {
          // Gate conditions allow 10240 characters per side instead of the 1024 used by the other
          // three condition lists.
          c.Map(x => x.Left).Column("LeftValue").Length(10240).Not.Nullable();
          c.Map(x => x.Operator).Not.Nullable();
          c.Map(x => x.Right).Column("RightValue").Length(10240).Nullable();
        });
      // Uses the same table as StageSharedResourceLockMapping; Inverse leaves stagedefinitionid to
      // each lock's StageDefinition reference, so it must be set before saving, and
      // Not.KeyNullable keeps the key column NOT NULL.
      HasMany(x => x.SharedResourceLocks).Table("builds_stagedefinitionsharedresourcelock").KeyColumn("stagedefinitionid").Not.KeyNullable().Inverse().Cascade.AllDeleteOrphan();
      // 1024 * 10 = 10240 characters.
      Map(x => x.AllRequirements).Nullable().Length(1024 * 10);
      Map(x => x.SkipConditionsLogic).Not.Nullable();
      Map(x => x.PromoteConditionsLogic).Not.Nullable();
      Map(x => x.GateConditionsLogic).Not.Nullable();
      Map(x => x.RequiresLicense).Not.Nullable();
      Map(x => x.AgentPriorityExpression).Nullable();
      Map(x => x.ReversePriorityOrder);
      Map(x => x.PriorityOverridesCapacity);
    }
  }
}
