/*
 * Build event handler plug-in that creates a tag in one repository when a chosen build event
 * fires. Its settings are plug-in properties on a Tag page. HandlesEvent picks the event by
 * number. Execute expands the tag name and comment for the build, passes them to the repository
 * manager, and returns the result that call reports.
 */
using System;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.EventHandlers;
using Continua.Modules.Builds.API.EventHandlers.Arguments;
using Continua.Modules.Builds.API.EventHandlers.Context;
using Continua.Modules.Builds.API.EventHandlers.GetterTypes;
using Continua.Modules.Builds.Enums;

namespace Continua.Modules.Builds.EventHandlers.PlugIns
{
    /// <summary>
    /// Tags a repository of the build when the chosen build event occurs; the tag name and comment
    /// may hold expressions, expanded for the build.
    /// </summary>
    [Serializable]
    [PlugIn("Repository", "Tag Repository Changeset")]
    public class TagRepositoryBuildEventHandlerPlugIn : BuildEventHandlerPlugIn
    {
        [PlugInProperty("Tag", "Repository", Type = PlugInPropertyType.Selection, IsRequired = true, ValueOptionsGetterType = typeof(RepositoryPropertyValueOptionsGetterType))]
        public Guid RepositoryId { get; set; }

        /// <summary>
        /// Holds the Value of the selected IBuildEventType, and HandlesEvent compares incoming
        /// events against it.
        /// </summary>
        [PlugInProperty("Tag", "Build Event", Type = PlugInPropertyType.Selection, IsRequired = true, ValueOptionsGetterType = typeof(BuildEventsPropertyValueOptionsGetterType))]
        public int BuildEvent { get; set; }

        [PlugInProperty("Tag", "Tag Name", IsRequired = true, Expandable = true)]
        public string TagName { get; set; }

        [PlugInProperty("Tag", "Tag Comment", Expandable = true)]
        public string TagComment { get; set; }

        [PlugInProperty("Tag", "Move existing tag", Type = PlugInPropertyType.Boolean, Default = "False")]
        public bool UpdateExisting { get; set; }

        /// <summary>
        /// The initializer matches the attribute's Default text, so a newly created instance and
        /// the property page start with the same choice.
        /// </summary>
        [PlugInProperty("Tag", "Changeset to tag", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Default = "LastChangesetAssociatedWithBuild")]
        public TaggingChangesetType ChangesetToTag { get; set; } = TaggingChangesetType.LastChangesetAssociatedWithBuild;

        public override bool HandlesEvent(IBuildEventType buildEventType, IBuildEventArgs buildEventArgs)
        {
            return buildEventType.Value == BuildEvent;
        }

        public override Result Execute(IBuildEventHandlerExecutionContext context, IBuildEventType buildEventType, IBuildEventArgs buildEventArgs)
        {
            var tagName = context.BuildManager.ExpandQueryExpressionForBuild(buildEventArgs.BuildId, TagName);
            // A null or empty comment is passed on unchanged and is not expanded, while the
            // required tag name is always expanded.
            var tagComment = string.IsNullOrEmpty(TagComment) ? TagComment : context.BuildManager.ExpandQueryExpressionForBuild(buildEventArgs.BuildId, TagComment);
            // The false flag and the log setting from CheckLogBuildMessages are positional
            // arguments, so their order must match CreateTag; the outcome comes back only through
            // the out parameter.
            context.RepositoryManager.CreateTag(RepositoryId, buildEventArgs.BuildId, tagName, tagComment, UpdateExisting, ChangesetToTag, false,
                CheckLogBuildMessages(buildEventType, buildEventArgs), out var result);
            return result;
        }
    }
}
