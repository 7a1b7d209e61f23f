/*
 * Abstract base for build notification models. Its constructor flattens a BuildDTO into described
 * properties that notification templates can use. It builds project, configuration and build URLs
 * from the host URL. It orders changesets and renders their comments as HTML with issue links,
 * keeps the last built changeset for each repository, and exposes variables as a list and as a
 * dictionary keyed by name. Subclasses override Name and NotificationType, and Subject combines
 * them with the build details.
 */
using System; 
using System.Collections.Generic; 
using System.Linq;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

using static Continua.Modules.Builds.Common.Services.DataTransferObjects.BuildDTO;
using Continua.Common.Services.DataTransferObjects;
using Continua.API.Notifications;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.NotificationHandler.Models;
using Continua.Shared.Extensions;
using Continua.Variables.Common.DataTransferObjects;
using Continua.Common.PrivateMessages;

namespace Continua.Modules.Builds.NotificationHandlers.Models
{
    /// <summary>
    /// Represents a notification model for a build.
    /// </summary>
    public abstract class BuildNotificationModel : NotificationModel, INotificationModel
    {
        /// <summary>
        /// NotificationType is a virtual get-only property, so this writes its backing value.
        /// Undefined is reported only by a subclass that does not override the getter.
        /// </summary>
        public BuildNotificationModel()
        {
            NotificationType = NotificationEventType.Undefined;
        }

        public BuildNotificationModel(string hostUrl, BuildDTO build, List<VariableDTO> variables, BuildDTO startedFromBuild)
            : this()
        {
            // With no build, everything except NotificationType stays unset, including Changesets,
            // Stages, Variables, Variable and Duration.
            if (build == null)
            {
                return;
            }

            if (!string.IsNullOrEmpty(hostUrl))
            {
                ProjectUrl = $"{hostUrl}/{build.Project.Slug}/ci";
                ConfigurationUrl = $"{hostUrl}/{build.Project.Slug}/ci/configurations/view/{Uri.EscapeUriString(build.Configuration.Name.Trim().ToLower())}";

                //backup build url that contains configuration id instead of name
                ConfigurationUrlById = $"{hostUrl}/{build.Project.Slug}/ci/configurations/view/{Uri.EscapeUriString(build.Configuration.Id.ToString("N").ToLower())}";
                BuildUrl = $"{hostUrl}/{build.Project.Slug}/ci/builds/view/{build.Id}";
            }

            StartComment = build.StartComment;
            ConfigName = build.Configuration.Name;
            ConfigId = build.Configuration.Id.ToString();
            Version = build.Version;
            Project = build.Project;
            // A non-empty trigger name marks the build as trigger-started. In that case StartedBy
            // is the trigger name; otherwise it is the user's full name or an empty string.
            StartedByTrigger = !string.IsNullOrEmpty(build.StartedByTrigger);
            StartedBy = !StartedByTrigger ? (build.StartedBy?.FullName ?? string.Empty) : build.StartedByTrigger;
            StartedFromIPAddress = build.StartedFromIPAddress ?? string.Empty;
            Status = build.State.ToString();
            StatusMessage = build.StatusMessage;
            TriggeringRepositoryId = build.TriggeringRepositoryId;

            // build.Changesets is used with no null check. Changesets are ordered by OrderNumber,
            // then Created, before being wrapped.
            Changesets = build.Changesets.OrderBy(c => c.OrderNumber).ThenBy(c => c.Created).Select(c => new ChangesetNotificationModel(c)).ToList();

            foreach (var chgset in Changesets)
            {
                // Issue linking runs only when the changeset has a connector and at least one
                // issue. Otherwise a non-null comment is passed through RemoveHtmlXss and its
                // newlines become <br /> tags. A changeset with neither keeps the CommentHTML it
                // was built with.
                if (chgset.IssueConnector != null && !chgset.Issues.IsNullOrEmpty())
                {
                    foreach (var issue in chgset.Issues)
                    {
                        // The placeholder dictionary belongs to the changeset and is changed in
                        // place. Each issue sets "id" to its own name before its link is
                        // generated, so after the loop "id" holds the last issue's name.
                        var placeholders = chgset.PlaceholdersAndValues;
                        if (placeholders.ContainsKey("id"))
                        {
                            placeholders["id"] = issue.Name;
                        }
                        else
                        {
                            placeholders.Add("id", issue.Name);
                        }
                        issue.IssueURL = IssueRegex.GenerateLinks(chgset.IssueConnector.ServerURL, placeholders, issue.Params);
                    }
                    // The comment HTML is rebuilt once per changeset, after every issue has its
                    // IssueURL.
                    chgset.CommentHTML = IssueRegex.ReplaceIssueLinksInChangesetCommentHtml(chgset);
                }
                else if (chgset.Comment != null)
                {
                    chgset.CommentHTML = chgset.Comment.RemoveHtmlXss().Replace("\n", "<br />");
                }
            }


            // Keeps the latest built changeset for each repository. For example, if repository A
            // has built changesets with order numbers 4 and 7, only 7 is kept. Each group is
            // non-empty, so LastOrDefault never yields null here.
            BuiltChangesets = Changesets.Where(cs => cs.Built).GroupBy(x => x.RepositoryId, (key, g) => g.OrderBy(c => c.OrderNumber).ThenBy(c => c.Created).LastOrDefault()).ToList();

            MessageType = PrivateMessageType.Private; // Setting to private as default
            // Duration has no setter, so this constructor is the only place it is assigned.
            Duration = new BuildDurationDTO(build);
            Stages = build.Stages ?? new List<StageDTO>();
            Variables = variables ?? new List<VariableDTO>();
            // ToDictionary throws if two variables share a name or a name is null. When no
            // variables are passed, the dictionary is empty rather than null.
            Variable = variables?.ToDictionary(x => x.Name, x => x) ?? new Dictionary<string, VariableDTO>();

            // If the build was started from either a build completed trigger or requeued from another build then show details of that build
            if (startedFromBuild != null)
            {
                // The source build's own variables are passed on, not this build's. Requeued and
                // StartedFromBuildCompletedTrigger are opposites here, so exactly one is true.
                // Without a source build, both stay false.
                BuildStartedFrom = new BuildStartedFromModel(hostUrl, startedFromBuild, startedFromBuild.Variables?.ToList());
                Requeued = !StartedByTrigger;
                StartedFromBuildCompletedTrigger = StartedByTrigger;
            }
        }

        [Description("Build URL")]
        public string BuildUrl { get; set; }


        [Description("List of change sets")]
        public IList<ChangesetNotificationModel> Changesets { get; set; }

        [Description("Name of configuration")]
        public string ConfigName { get; set; }

        [Description("Configuration ID")]
        public string ConfigId { get; set; }

        [Description("Configuration URL")]
        public string ConfigurationUrl { get; set; }

        [Description("Configuration URL (by ID)")]
        public string ConfigurationUrlById { get; set; }

        [Description("Message type")]
        public PrivateMessageType MessageType { get; set; }

        /// <summary>
        /// Null unless a subclass overrides it. Subject uses it as the first part of the text.
        /// </summary>
        [Description("Notification name")]
        public virtual string Name { get; }

        [Description("Notification Type")]
        public virtual NotificationEventType NotificationType { get; }

        [Description("Build project")]
        public EntityDTO Project { get; set; }

        [Description("Project URL")]
        public string ProjectUrl { get; set; }

        [Description("Start comment")]
        public string StartComment { get; set; }

        [Description("User who, or trigger which, started the build")]
        public string StartedBy { get; set; }

        [Description("Build status")]
        public string Status { get; set; }

        [Description("Build status messages")]
        public string StatusMessage { get; set; }

        [Description("Duration values for build")]
        public BuildDurationDTO Duration { get; }

        /// <summary>
        /// For example, if Name is "Build Failed", Version is 12, the project is Web, the
        /// configuration is Release and the build was started by nightly, Subject is "Build Failed:
        /// Build 12 of config 'Web:Release' started by nightly". A missing project gives an empty
        /// name before the colon.
        /// </summary>
        [Description("Notification subject")]
        public virtual string Subject
        {
            get
            {
                var projectName = Project?.Name ?? string.Empty;
                return $"{Name}: Build {Version} of config '{projectName}:{ConfigName}' started by {StartedBy}";
            }
        }

        [Description("Triggering repository ID")]
        public Guid? TriggeringRepositoryId { get; set; }

        [Description("List of variables")]
        public IList<VariableDTO> Variables { get; set; }

        [Description("Version of build")]
        public string Version { get; set; }

        [Description("List of stages")]
        public IList<StageDTO> Stages { get; set; }

        [Description("List of the changesets built for each repository")]
        public IList<ChangesetNotificationModel> BuiltChangesets { get; set; }

        /// <summary>
        /// Null when the model was built without a build. Otherwise it holds the same VariableDTO
        /// objects as Variables.
        /// </summary>
        [Category("Dynamic")]
        [Description("Dynamic dictionary of variables. <a class=\"help icon-help\" tabindex=\"-1\" title=\"Select variable by name. e.g. Variable.VariableName.\nNote that the variable must be available to all builds which use this notification.\"><span aria-hidden=\"true\" class=\"continua-icon-normal iconlink blue icon-question2\" tabindex=\"-1\"></span></a>")]
        public IDictionary<string, VariableDTO> Variable { get; set; }

        [Description("Build that this build was started from (either requeued or by build completed trigger)")]
        public BuildStartedFromModel BuildStartedFrom { get; set; }

        [Description("True if build was started by a trigger")]
        public bool StartedByTrigger { get; set; }

        [Description("True if build was requeued from another build")]
        public bool Requeued { get; set; }

        [Description("True if build was started from a build completed trigger")]
        public bool StartedFromBuildCompletedTrigger { get; set; }

        [Description("The IP address of the client which the build was started from")]
        public string StartedFromIPAddress { get; set; }
    }
}
