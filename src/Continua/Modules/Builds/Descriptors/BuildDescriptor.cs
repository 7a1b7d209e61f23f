/*
 * Exposes one build's details as a tree of named descriptor members that callers look up by name
 * and list by name. Each constructor fills a different subset of the private fields: a build DTO
 * with a view URL, a build DTO with extra metrics, a list of shared resource names, or only flags.
 * TryGetMember reads those fields on every call and wraps each answer in a new child descriptor,
 * using a neutral value such as -1, 0, false or an empty string when there is no build.
 * GetMemberNames lists the names TryGetMember answers, and both hide the two log members unless
 * log access was granted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Descriptors;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using Continua.Modules.Builds.API.Metrics;

namespace Continua.Modules.Builds.Descriptors
{
    /// <summary>
    /// Member values are built lazily per lookup rather than cached, so each TryGetMember call
    /// reflects the current state of the referenced build DTO.
    /// </summary>
    public class BuildDescriptor : IntegerValueDescriptor
    {
        /// <summary>
        /// Stays null unless a non-null build was passed in, which is what GetValue returns for
        /// descriptors made without a build.
        /// </summary>
        private readonly int? _buildId;
        private readonly BuildDTO _build;
        private readonly bool _versionFormatOnly;
        private readonly bool _hasAccessToBuildLog;
        private readonly string _viewUrl;
        /// <summary>
        /// Only the shared-resources constructor sets this, and it is read only when there is no
        /// build DTO.
        /// </summary>
        private List<string> _availableSharedResources;

        public BuildDescriptor()
        {
            Description = "Details of current build";
        }

        /// <summary>
        /// With versionFormatOnly set, GetMemberNames advertises just BuildNumber, although
        /// TryGetMember still resolves every member.
        /// </summary>
        public BuildDescriptor(bool versionFormatOnly = false, bool hasAccesstoBuildLog = false)
        {
            Description = "Details of current build";
            _versionFormatOnly = versionFormatOnly;
            _hasAccessToBuildLog = hasAccesstoBuildLog;
        }

        /// <summary>
        /// The nullable id goes to the base class; with a null build the view URL stays empty and
        /// _buildId stays null.
        /// </summary>
        public BuildDescriptor(BuildDTO build, string projectSlug, string hostUrl, bool hasAccesstoBuildLog = false) : base(build?.Id)
        {
            Description = "Details of current build";
            _build = build;
            _viewUrl = string.Empty;
            if (build != null)
            {
                _buildId = build.Id;
                _viewUrl = $"{hostUrl}/{projectSlug}/ci/builds/view/{_buildId}";
            }
            _hasAccessToBuildLog = hasAccesstoBuildLog;
        }
        /// <summary>
        /// This overload leaves _viewUrl null, so the LinkUrl member yields an empty string.
        /// </summary>
        public BuildDescriptor(BuildDTO build, IList<MetricTotalDTO> metrics, bool hasAccesstoBuildLog=false) : base(build?.Id)
        {
            Description = "Details of current build";
            _build = build;
            if (build != null)
            {
                _buildId = build.Id;
                // The metrics are appended to the list of the DTO that was passed in, so the
                // caller's build object sees them too, and building two descriptors from one DTO
                // adds them twice.
                _build.Metrics.AddRange(metrics);
            }
            _hasAccessToBuildLog = hasAccesstoBuildLog;
        }

        /// <summary>
        /// Used when there is no concrete build, so SharedResources can still describe the
        /// resources that could be acquired.
        /// </summary>
        public BuildDescriptor(List<string> availableSharedResources, bool hasAccesstoBuildLog = false)
        {
            Description = "Details of current build";
            _availableSharedResources = availableSharedResources;
            _hasAccessToBuildLog = hasAccesstoBuildLog;
        }

        public override IDescriptor Parent { get; set; }

        /// <summary>
        /// Returns true with a new child descriptor for each known name, and false with a null
        /// descriptor for unknown names or for log members when log access is off.
        /// </summary>
        public override bool TryGetMember(string name, out IDescriptor descriptor)
        {
            descriptor = null;

            // Runs on every lookup whatever the name; each lock key is joined with each of its
            // labels, so key "Pool" with labels "A" and "B" gives "Pool.A" and "Pool.B".
            var acquiredSharedResourceLabelLocks = _build?.AcquiredSharedResourceLabelLocks?.SelectMany(x => x.Value.Select(s => x.Key + "." + s)).ToArray() ?? new string[]{};
            // Changesets whose Issues is null add nothing; names are de-duplicated before sorting
            // with NaturalComparer, and a null build or changeset list gives an empty array.
            var issueIds = _build?.Changesets?.SelectMany(x => x.Issues?.Select(s => s.Name) ?? Enumerable.Empty<string>()).Distinct().OrderBy(x => x, new NaturalComparer()).ToArray() ?? new string[]{};

            // Matching ignores case, so "BuildNumber" from GetMemberNames and "buildnumber" both
            // land on the same case.
            switch (name.ToLower())
            {
                case "id":
                    // -1 marks a missing build.
                    var id = _build?.Id ?? -1;
                    descriptor = new NumericDescriptor(id)
                    {
                        Description = "A unique integer allocated automatically to this build"
                    };
                    return true;

                case "version":
                    var version = _build != null ? _build.Version : string.Empty;
                    descriptor = new VersionTypeDescriptor(version)
                    {
                        Description = "The build version"
                    };
                    return true;

                case "startedby":
                    var startedBy = _build?.StartedBy;
                    // Without a StartedBy user an empty-name user descriptor is returned, so
                    // nested lookups still succeed.
                    descriptor = startedBy != null
                            ? new UserDescriptor(startedBy.UserName, startedBy.FullName, startedBy.FirstName, startedBy.LastName, startedBy.EmailAddress)
                            : new UserDescriptor(string.Empty);
                    descriptor.Description = "The user who initiated the build";
                    return true;

                case "startedfromipaddress":
                    descriptor = new TextDescriptor(_build?.StartedFromIPAddress ?? string.Empty)
                    {
                        Description = "The IP address of the client which the build was started from"
                    };
                    return true;

                case "startedbytrigger":
                    descriptor = new TextDescriptor(_build?.StartedByTrigger ?? string.Empty)
                    {
                        Description = "The trigger which initiated the build"
                    };
                    return true;

                case "isfeaturebranchbuild":
                    var isFeatureBranchBuild = _build != null && _build.IsFeatureBranchBuild;
                    descriptor = new BooleanDescriptor(isFeatureBranchBuild)
                    {
                        Description = "True when a build is triggered via a Repository Trigger on a non-default branch"
                    };
                    return true;

                case "buildnumber":
                    // A missing build reports 0, which is also a real value for a zero-based build
                    // number.
                    var buildNumber = _build?.BuildNumber ?? 0;
                    descriptor = new NumericDescriptor(buildNumber)
                    {
                        Description = "A zero-based auto-incremented integer allocated to the build"
                    };
                    return true;
                    
                case "metrics":
                    // Without a build an empty metrics descriptor is returned instead of failing.
                    descriptor = _build!=null ? new MetricsDescriptor(_build.Metrics) : new MetricsDescriptor();
                    descriptor.Description = "Any metrics recorded by build actions";
                    return true;

                case "hasnewchanges":
                    var hasNewChanges = _build != null && _build.HasNewChanges;
                    descriptor = new BooleanDescriptor(hasNewChanges)
                    {
                        Description = "True if the build is associated with any new repository changesets which have not previously been built by another build for the same configuration"
                    };
                    return true;

                case "linkurl":
                    // Empty both when there is no build and when the metrics constructor left the
                    // URL null.
                    var @string = _build != null && _viewUrl != null ? _viewUrl : string.Empty;
                    descriptor = new TextDescriptor(@string)
                    {
                        Description = "The URL to the build details page"
                    };
                    return true;

                case "startcomment":
                    var startComment = _build != null && _build.StartComment != null ? _build.StartComment : string.Empty;
                    descriptor = new TextDescriptor(startComment)
                    {
                        Description = "The first comment logged during the build"
                    };
                    return true;

                case "haswarnings":
                    // A null Stages list counts as no warnings rather than throwing.
                    var hasWarnings = _build != null && _build.Stages != null && _build.Stages.Any(s => s.HasWarnings);
                    descriptor = new BooleanDescriptor(hasWarnings)
                    {
                        Description = "True if any warnings have been logged during the build"
                    };
                    return true;

                case "hasfailedstages":
                    // The failed, errored and successful checks each ask whether any single stage
                    // is in that state, so all three can be true for one build.
                    var hasFailedStages = _build != null && _build.Stages != null && _build.Stages.Any(s => s.State.IsFailure());
                    descriptor = new BooleanDescriptor(hasFailedStages)
                    {
                        Description = "True if any stages of the build failed"
                    };
                    return true;

                case "haserroredstages":
                    var hasErroredStages = _build != null && _build.Stages != null && _build.Stages.Any(s => s.State.IsError());
                    descriptor = new BooleanDescriptor(hasErroredStages)
                    {
                        Description = "True if any errors occurred in any stages of the build"
                    };
                    return true;

                case "hassuccessfulstages":
                    var hasSuccessfulStages = _build != null && _build.Stages != null && _build.Stages.Any(s => s.State.IsSuccess());
                    descriptor = new BooleanDescriptor(hasSuccessfulStages)
                    {
                        Description = "True if any stages of the build have been successful"
                    };
                    return true;

                case "sharedresourcelabels":
                    var sharedResourceLabels = string.Empty;
                    // With no labels the value stays an empty string; otherwise the labels are
                    // joined with single quotes.
                    if (acquiredSharedResourceLabelLocks.Length > 0)
                    {
                        sharedResourceLabels = acquiredSharedResourceLabelLocks.ToCommaDelimitedList(IEnumerableExtensions.Quotes.Single, true);
                    }
                    descriptor = new TextDescriptor(sharedResourceLabels)
                    {
                        Description = "A comma-delimited list of shared resource labels acquired by the build"
                    };
                    return true;

                case "firstsharedresourcelabel":
                    var firstSharedResourceLabel = string.Empty;
                    if (acquiredSharedResourceLabelLocks.Length > 0)
                    {
                        // Takes the first entry of the flattened array, so the order comes from
                        // the lock collection and its label lists.
                        firstSharedResourceLabel = acquiredSharedResourceLabelLocks.FirstOrDefault() ?? string.Empty;
                    }
                    descriptor = new TextDescriptor(firstSharedResourceLabel)
                    {
                        Description = "A description of the first shared resource label acquired by the build"
                    };
                    return true;

                case "lastsharedresourcelabel":
                    var lastSharedResourceLabel = string.Empty;
                    if (acquiredSharedResourceLabelLocks.Length > 0)
                    {
                        // For example, locks "Pool.A" and "Pool.B" give "Pool.B" here and "Pool.A"
                        // for FirstSharedResourceLabel.
                        lastSharedResourceLabel = acquiredSharedResourceLabelLocks.LastOrDefault() ?? string.Empty;
                    }
                    descriptor = new TextDescriptor(lastSharedResourceLabel)
                    {
                        Description = "A description of the most recent shared resource label acquired by the build"
                    };
                    return true;

                case "sharedresources":
                    var sharedResourcesDescription = "A list of shared resources acquired by the build";
                    // Without a build the list from the shared-resources constructor is used,
                    // which is null for every other constructor.
                    if (_build == null)
                    {
                        descriptor = new SharedResourcesDescriptor(_availableSharedResources)
                        {
                            Description = sharedResourcesDescription
                        };
                        return true;
                    }
                    descriptor = new SharedResourcesDescriptor(_build)
                    {
                        Description = sharedResourcesDescription
                    };
                    return true;

                case "duration":
                    // The build is passed as is and may be null, so the child descriptor must
                    // handle a missing build.
                    descriptor = new BuildDurationDescriptor(_build)
                    {
                        Description = "A set of time periods associated with the build"
                    };
                    return true;

                case "stages":
                    // As with Duration, a null build reaches the stages descriptor unchanged.
                    descriptor = new StagesDescriptor(_build)
                    {
                        Description = "A list of build stages"
                    };
                    return true;

                case "issueids":
                    var issueIdsLabel = string.Empty;
                    // Uses the sorted, de-duplicated ids from the start of the method, joined with
                    // single quotes.
                    if (issueIds.Length > 0)
                    {
                        issueIdsLabel = issueIds.ToCommaDelimitedList(IEnumerableExtensions.Quotes.Single, true);
                    }
                    descriptor = new TextDescriptor(issueIdsLabel)
                    {
                        Description = "A comma-delimited list of issue ids associated with the build"
                    };
                    return true;

                case "taillogmessages":
                    // Returning false keeps the member hidden, matching GetMemberNames, which
                    // omits it without log access.
                    if (!_hasAccessToBuildLog)
                    {
                        return false;
                    }
                    descriptor = new LogMessagesDescriptor(_build?.TailLogMessages)
                    {
                        Description = "The last fifty messages in the build log"
                    };
                    return true;

                case "errorandwarninglogmessages":
                    if (!_hasAccessToBuildLog)
                    {
                        return false;
                    }
                    descriptor = new LogMessagesDescriptor(_build?.ErrorAndWarningLogMessages)
                    {
                        Description = "A list of error and warning messages in the build log"
                    };
                    return true;

                case "started":
                    // The date may be null when there is no build or the build has not started.
                    descriptor = new DateTimeDescriptor(_build?.Started)
                    {
                        Description = "When the first build stage started running"
                    };
                    return true;

                case "created":
                    descriptor = new DateTimeDescriptor(_build?.Created)
                    {
                        Description = "When the build was created"
                    };
                    return true;
                case "priority":
                    // "None" is used only when there is no build; a priority value with no
                    // matching enum name makes Enum.GetName return null.
                    var priority = _build != null ? Enum.GetName(typeof(BuildPriority), _build.Priority) : "None";
                    descriptor = new TextDescriptor(priority)
                    {
                        Description = "The priority given to the build when it was started"
                    };
                    return true;
            }

            // Reached for any name that no case matches.
            return false;
        }

        /// <summary>
        /// Always reports members, even without a build, because every member has a fallback value.
        /// </summary>
        public override bool HasMembers()
        {
            return true;
        }

        /// <summary>
        /// Returns the nullable id captured at construction, not _build.Id, so it stays null for
        /// descriptors made without a build.
        /// </summary>
        public override object GetValue()
        {
            return _buildId;
        }

        /// <summary>
        /// Only whole integers coerce, and the result is a plain numeric descriptor: " 42 " gives
        /// 42, while "", "4.2" or "abc" give false with a null descriptor.
        /// </summary>
        public override bool TryCoerce(string value, out IDescriptor descriptor)
        {
            int i;
            if (!string.IsNullOrEmpty(value) && int.TryParse(value.Trim(), out i))
            {
                descriptor = new NumericDescriptor(i);
                return true;
            }
            descriptor = null;
            return false;
        }

        /// <summary>
        /// The returned names match TryGetMember's cases once lowered, so any name added here needs
        /// a matching case there.
        /// </summary>
        public override IEnumerable<string> GetMemberNames()
        {
            if (_versionFormatOnly)
            {
                // In version-format mode only the build number is offered for use in version
                // strings.
                return new[] { "BuildNumber" };
            }
            var memberNames = new List<string>
                                  {
                                      "BuildNumber",
                                      "Duration",
                                      "FirstSharedResourceLabel",
                                      "HasErroredStages",
                                      "HasFailedStages",
                                      "HasNewChanges",
                                      "HasSuccessfulStages",
                                      "HasWarnings",
                                      "Id",
                                      "IsFeatureBranchBuild",
                                      "IssueIds",
                                      "LastSharedResourceLabel",
                                      "LinkUrl",
                                      "Metrics",
                                      "Priority",
                                      "SharedResourceLabels",
                                      "SharedResources",
                                      "Stages",
                                      "StartComment",
                                      "StartedBy",
                                      "StartedByTrigger",
                                      "Version",
                                      "Started",
                                      "Created",
                                      "StartedFromIPAddress"
                                  };
            // The two log members are appended last, only when log access was granted, matching
            // the checks in TryGetMember.
            if (_hasAccessToBuildLog)
            {
                memberNames.AddRange(new[] { "ErrorAndWarningLogMessages", "TailLogMessages" });
            }
            return memberNames;
        }
    }
}
