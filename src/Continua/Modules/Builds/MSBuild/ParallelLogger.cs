/*
 * Turns MSBuild build events into console-style output that is grouped by project instead of
 * interleaved by node. Each handler records project and target start events in a
 * BuildEventManager. A project or target header is shown only once something inside it produces
 * output, and every output line is appended to a tree of ProjectMessage nodes keyed by
 * ProjectFullKey. A project's lines can only be placed after its ProjectStarted is handled, so
 * messages that arrive earlier are held in _deferredMessages and replayed. On build finished the
 * tree is written out depth-first through Write, followed by leftover deferred messages, the error
 * and warning summary, metrics and elapsed time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

using Microsoft.Build.Framework;

namespace Continua.Modules.Builds.MSBuild
{
	[SuppressMessage("ReSharper", "InconsistentNaming")]
    public class ParallelLogger : Logger, INodeLogger
    {
        /// <summary>
        /// One buffered output item; Write replays it into a (tag, line) sink, which
        /// FlushProjectMessages supplies as the logger's Write.
        /// </summary>
        private abstract class Message
        {
            protected Message() { }

            public abstract void Write(Action<MessageTag, string> writeFunc);
        }

        /// <summary>
        /// Leaf item holding one tagged line of text.
        /// </summary>
        private class StringMessage : Message
        {
            public StringMessage(MessageTag tag, string value)
            {
                Tag = tag;
                Value = value;
            }

            public MessageTag Tag { get; }

            public string Value { get; }

            /// <summary>
            /// Null becomes an empty line; the text is trimmed and split on Environment.NewLine, so
            /// a value with two line breaks inside gives three sink calls with the same tag.
            /// </summary>
            public override void Write(Action<MessageTag, string> writeFunc)
            {
                var message = Value == null ? string.Empty : Value.Trim();

                foreach (var line in message.Split(new[] { Environment.NewLine }, StringSplitOptions.None))
                {
                    writeFunc(Tag, line);
                }
            }
        }

        /// <summary>
        /// Buffer node for one project instance; child projects sit in Messages as nested
        /// ProjectMessage items, interleaved with the project's own lines in the order they were
        /// added.
        /// </summary>
        private class ProjectMessage : Message
        {
            public ProjectMessage(ProjectFullKey projectKey)
            {
                this.ProjectKey = projectKey;
                Messages = new List<Message>();
            }

            public ProjectFullKey ProjectKey { get; private set; }

            public List<Message> Messages { get; }

            /// <summary>
            /// Depth-first replay: a child project's whole output is written at the point where it
            /// was inserted into the parent's list.
            /// </summary>
            public override void Write(Action<MessageTag, string> writeFunc)
            {
                foreach (var message in this.Messages)
                {
                    message.Write(writeFunc);
                }
            }
        }

        /// <summary>
        /// Equality on NodeId and ProjectContextId only, so the contexts of a project, its targets
        /// and its tasks all match the same project entry.
        /// </summary>
        private class ComparerContextNodeId : IEqualityComparer<BuildEventContext>
        {
            private static readonly ComparerContextNodeId _instance = new ComparerContextNodeId();

            public static ComparerContextNodeId Instance => _instance;

            public bool Equals(BuildEventContext x, BuildEventContext y)
            {
                // A null context equals nothing, not even another null.
                if ((x == null) || (y == null))
                {
                    return false;
                }

                return ((x.NodeId == y.NodeId) && (x.ProjectContextId == y.ProjectContextId));
            }

            public int GetHashCode(BuildEventContext obj)
            {
                // Example: NodeId 2 and ProjectContextId 5 give 5 + (2 << 24) = 33554437.
                return obj.ProjectContextId + (obj.NodeId << 24);
            }
        }

        /// <summary>
        /// Like ComparerContextNodeId, but TargetId must also match. Each target in a project gets
        /// its own entry, and task contexts still find their target because TaskId is ignored.
        /// </summary>
        private class ComparerContextNodeIdTargetId : IEqualityComparer<BuildEventContext>
        {
            private static readonly ComparerContextNodeIdTargetId _instance = new ComparerContextNodeIdTargetId();

            public static ComparerContextNodeIdTargetId Instance => _instance;

            public bool Equals(BuildEventContext x, BuildEventContext y)
            {
                if ((x == null) || (y == null))
                {
                    return false;
                }

                return ((x.NodeId == y.NodeId) && (x.ProjectContextId == y.ProjectContextId) && (x.TargetId == y.TargetId));
            }

            public int GetHashCode(BuildEventContext obj)
            {
                // TargetId is left out of the hash, so targets of one project share a bucket and
                // Equals tells them apart.
                return obj.ProjectContextId + (obj.NodeId << 24);
            }
        }

        /// <summary>
        /// Kept copy of a target-started event with what is needed to print the target header
        /// later, plus flags for whether the header was shown and whether an error or warning
        /// happened inside.
        /// </summary>
        private class TargetStartedEventMinimumFields
        {
            private readonly BuildEventContext buildEventContext;

            /// <summary>
            /// Set by ErrorHandler and WarningHandler; it keeps the entry alive after
            /// TargetFinished so the summary can still name the target.
            /// </summary>
            private bool errorInTarget;

            /// <summary>
            /// Set once the header has been written; TargetFinishedHandler writes a finished line
            /// only when this is true.
            /// </summary>
            private bool showTargetFinishedEvent;

            private readonly string targetFile;

            private readonly string targetName;

            private readonly DateTime timeStamp;

            internal TargetStartedEventMinimumFields(TargetStartedEventArgs startedEvent)
            {
                targetName = startedEvent.TargetName;
                targetFile = startedEvent.TargetFile;

                ShowTargetFinishedEvent = false;
            	SentTargetStartMessage = false;

                errorInTarget = false;
                buildEventContext = startedEvent.BuildEventContext;
                timeStamp = startedEvent.Timestamp;
            }

            /// <summary>
            /// Set together with ShowTargetFinishedEvent when the header is written.
            /// </summary>
            public bool SentTargetStartMessage { get; set; }

            internal bool ErrorInTarget
            {
                get => errorInTarget;
                set => errorInTarget = value;
            }

            /// <summary>
            /// The target's own context, including TargetId, used both to look up the owning
            /// project and to print the TargetId.
            /// </summary>
            internal BuildEventContext ProjectBuildEventContext => buildEventContext;

            internal bool ShowTargetFinishedEvent
            {
                get => showTargetFinishedEvent;
                set => showTargetFinishedEvent = value;
            }

            internal string TargetFile => targetFile;

            internal string TargetName => targetName;

            internal DateTime TimeStamp => timeStamp;
        }

        /// <summary>
        /// Holds the project and target records the handlers share, assigns display keys to project
        /// instances, and builds the project callstacks used by the summary.
        /// </summary>
        private class BuildEventManager
        {
            /// <summary>
            /// Target started and project started events, keyed by build event context.
            /// Only the bare minimum data needed to produce the output is kept.
            /// </summary>
            private readonly Dictionary<BuildEventContext, TargetStartedEventMinimumFields> _targetStartedEvents;

            /// <summary>
            /// Keyed with ComparerContextNodeId, so any context from inside a project finds that
            /// project's record.
            /// </summary>
            private readonly Dictionary<BuildEventContext, ProjectStartedEventMinimumFields> _projectStartedEvents;

            /// <summary>
            /// Each project target has an increment key. Project file name -> last increment key
            /// </summary>
            private readonly Dictionary<string, int> _projectKey;

            /// <summary>
            /// Each project target has an increment key.
            /// </summary>
            private readonly Dictionary<string, int> _projectTargetKey;

            /// <summary>
            /// The global project index
            /// </summary>
            private int _projectIncrementKey;

            internal BuildEventManager()
            {
                _targetStartedEvents = new Dictionary<BuildEventContext, TargetStartedEventMinimumFields>(ComparerContextNodeIdTargetId.Instance);
                _projectStartedEvents = new Dictionary<BuildEventContext, ProjectStartedEventMinimumFields>(ComparerContextNodeId.Instance);

                // File-name keys compare case-insensitively, so paths differing only in case share
                // one project number.
                _projectKey = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                _projectTargetKey = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

                _projectIncrementKey = 0;
            }

            /// <summary>
            /// The first record for a context is kept; a repeated start with the same NodeId,
            /// ProjectContextId and TargetId is ignored.
            /// </summary>
            internal void AddTargetStartedEvent(TargetStartedEventArgs args)
            {
                if (_targetStartedEvents.ContainsKey(args.BuildEventContext))
                {
                    return;
                }

                _targetStartedEvents.Add(args.BuildEventContext, new TargetStartedEventMinimumFields(args));
            }

            /// <summary>
            /// Returns null when no record exists, including after the target finished without
            /// errors and its record was removed.
            /// </summary>
            internal TargetStartedEventMinimumFields GetTargetStartedEvent(BuildEventContext context)
            {
                if (_targetStartedEvents.ContainsKey(context))
                {
                    return _targetStartedEvents[context];
                }

                return null;
            }

            /// <summary>
            /// Returns null for unknown contexts and for projects that already finished without
            /// errors.
            /// </summary>
            internal ProjectStartedEventMinimumFields GetProjectStartedEvent(BuildEventContext context)
            {
                if (_projectStartedEvents.ContainsKey(context))
                {
                    return _projectStartedEvents[context];
                }

                return null;
            }

            /// <summary>
            /// Gives a new project instance its two display numbers. projectKey is per file: the
            /// first file seen gets 1, the next new file 2, and a file seen again reuses its
            /// number. The entry-point key counts the starts of that file. Example: a.proj, then
            /// b.proj, then a.proj again yields 1:1, 2:1 and 1:2.
            /// </summary>
            internal void AddProjectStartedEvent(ProjectStartedEventArgs args)
            {
                // The parent is looked up before taking the lock; a root project's parent context
                // finds no record, so the parent link is null.
                var parentProjectStartedEvent = this.GetProjectStartedEvent(args.ParentProjectBuildEventContext);

                // Only this method locks; the lock serialises key assignment and insertion into
                // _projectStartedEvents.
                lock (_projectStartedEvents)
                {
                    // A repeated start for an existing context adds nothing and advances neither
                    // counter.
                    if (_projectStartedEvents.ContainsKey(args.BuildEventContext) == false)
                    {
                        // These project keys' primary use is to give the project instance a unique way to be identified on the console.
                        int projectEntryPointTargetKey = 1;
                        int projectKey = 1;

                        if (_projectKey.ContainsKey(args.ProjectFile))
                        {
                            projectKey = _projectKey[args.ProjectFile];
                        }
                        else
                        {
                            _projectIncrementKey++;
                            _projectKey[args.ProjectFile] = _projectIncrementKey;
                            projectKey = _projectIncrementKey;
                        }

                        if (_projectTargetKey.ContainsKey(args.ProjectFile))
                        {
                            projectEntryPointTargetKey = _projectTargetKey[args.ProjectFile] + 1;
                            _projectTargetKey[args.ProjectFile] = projectEntryPointTargetKey;
                        }
                        else
                        {
                            _projectTargetKey[args.ProjectFile] = projectEntryPointTargetKey;
                        }

                        _projectStartedEvents.Add(args.BuildEventContext, new ProjectStartedEventMinimumFields(projectKey, projectEntryPointTargetKey, args, parentProjectStartedEvent));
                    }
                }
            }

            /// <summary>
            /// A missing record gives null, and null == false is false, so nothing is removed; a
            /// record flagged with an error or warning is kept for the summary callstack.
            /// </summary>
            internal void RemoveProjectStartedEvent(BuildEventContext buildEventContext)
            {
                var projectStartedEvent = this.GetProjectStartedEvent(buildEventContext);

                // Don't remove project started events that had errors, save them.
                if (projectStartedEvent?.ErrorInProject == false)
                {
                    _projectStartedEvents.Remove(buildEventContext);
                }
            }

            /// <summary>
            /// As with projects, a flagged record stays, so the summary can look up the target name
            /// of each error and warning.
            /// </summary>
            internal void RemoveTargetStartedEvent(BuildEventContext buildEventContext)
            {
                var targetStartedEvent = this.GetTargetStartedEvent(buildEventContext);

                // Don't remove target started events that had errors, save them.
                if (targetStartedEvent?.ErrorInTarget == false)
                {
                    _targetStartedEvents.Remove(buildEventContext);
                }
            }

            /// <summary>
            /// Flags the project of the event and every ancestor reached through
            /// ParentProjectStartedEvent, so none of them is removed when it finishes.
            /// </summary>
            internal void SetErrorWarningFlagOnCallstack(BuildEventContext buildEventContext)
            {
                foreach (var parentProjectStartedEvent in this.GetProjectCallStack(buildEventContext))
                {
                    if (parentProjectStartedEvent == null)
                    {
                        continue;
                    }

                    parentProjectStartedEvent.ErrorInProject = true;
                }
            }

            /// <summary>
            /// Go from a build event context to a callstack of project started events
            /// </summary>
            private IEnumerable<ProjectStartedEventMinimumFields> GetProjectCallStack(BuildEventContext buildEventContext)
            {
                // Walks parent links from the project of the context, innermost first; an unknown
                // context gives an empty list.
                List<ProjectStartedEventMinimumFields> callStackEvents = new List<ProjectStartedEventMinimumFields>();
                ProjectStartedEventMinimumFields localProjectStartedEvent = this.GetProjectStartedEvent(buildEventContext);

                if (localProjectStartedEvent != null)
                {
                    callStackEvents.Add(localProjectStartedEvent);
                    while (localProjectStartedEvent.ParentProjectStartedEvent != null)
                    {
                        localProjectStartedEvent = localProjectStartedEvent.ParentProjectStartedEvent;
                        callStackEvents.Add(localProjectStartedEvent);
                    }
                }

                return callStackEvents;
            }

            /// <summary>
            /// Returns one line per project, from the outermost down to the project of the context,
            /// each ending in " -&gt;", for use as a header above summary groups.
            /// </summary>
            public IEnumerable<string> ProjectCallStackFromProject(BuildEventContext buildEventContext)
            {
                var startedEvent = this.GetProjectStartedEvent(buildEventContext);
                var callstack = new List<string>();

                if (startedEvent == null)
                {
                    return callstack;
                }

                foreach (var parentProjectStartedEvent in this.GetProjectCallStack(buildEventContext))
                {
                    // Projects started without explicit target names are shown as "(default
                    // target)".
                    if (!string.IsNullOrEmpty(parentProjectStartedEvent.TargetNames))
                    {
                        callstack.Add($"\"{parentProjectStartedEvent.ProjectFile}\" ({parentProjectStartedEvent.TargetNames} target) ({parentProjectStartedEvent.FullProjectKey}) ->");
                    }
                    else
                    {
                        callstack.Add($"\"{parentProjectStartedEvent.ProjectFile}\" (default target) ({parentProjectStartedEvent.FullProjectKey}) ->");
                    }
                }

                // GetProjectCallStack lists innermost first; reversing puts the root project on
                // the first line.
                callstack.Reverse();

                return callstack;
            }
        }
        /// <summary>
        /// Display identity of one project instance: the per-file project number and the per-file
        /// entry-point count assigned in AddProjectStartedEvent.
        /// </summary>
        private class ProjectFullKey
        {
            private int entryPointKey;

            private int projectKey;

            internal ProjectFullKey(int projectKey, int entryPointKey)
            {
                this.projectKey = projectKey;
                this.entryPointKey = entryPointKey;
            }

            public override bool Equals(object obj)
            {
                ProjectFullKey fullKey = obj as ProjectFullKey;

                if (fullKey == null)
                {
                    return false;
                }

                return ((fullKey.projectKey == projectKey) &&
                        (fullKey.entryPointKey == entryPointKey));
            }

            public override int GetHashCode()
            {
                // Example: project 3 with entry point 2 gives 3 + (2 << 16) = 131075.
                return projectKey + (entryPointKey << 16);
            }

            public override string ToString()
            {
                // The entry-point count shows only from the second start of a file: 1:1 prints as
                // "1", 1:2 as "1:2".
                if (entryPointKey > 1)
                {
                    return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}:{1}", new object[] { projectKey, entryPointKey });
                }

                return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", projectKey);
            }

            /// <summary>
            /// At Normal verbosity and below only the project number is shown, so different starts
            /// of one file share a prefix; Detailed and Diagnostic use ToString.
            /// </summary>
            public string ToString(LoggerVerbosity verbosity)
            {
                if (verbosity > LoggerVerbosity.Normal)
                {
                    return ToString();
                }

                return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", projectKey);
            }

            internal int EntryPointKey
            {
                get
                {
                    return entryPointKey;
                }

                set
                {
                    entryPointKey = value;
                }
            }

            internal int ProjectKey
            {
                get
                {
                    return projectKey;
                }

                set
                {
                    projectKey = value;
                }
            }
        }

        /// <summary>
        /// Kept copy of a project-started event, with its display key and a link to the parent
        /// project's record; these links form the chain used for headers and callstacks.
        /// </summary>
        private class ProjectStartedEventMinimumFields
        {
            private readonly BuildEventContext buildEventContext;

            /// <summary>
            /// Set on this project and all its ancestors when an error or warning occurs inside, so
            /// RemoveProjectStartedEvent keeps the record.
            /// </summary>
            private bool errorInProject;

            private readonly ProjectStartedEventMinimumFields parentProjectStartedEvent;

            private readonly string projectFile;

            private readonly ProjectFullKey projectFullKey;

            private readonly int projectId;

            /// <summary>
            /// Set once the project header is written; ProjectFinishedHandler prints its Done line
            /// only when this is true.
            /// </summary>
            private bool showProjectFinishedEvent;

            private readonly string targetNames;

            private readonly DateTime timeStamp;

            internal ProjectStartedEventMinimumFields(int projectKey, int entryPointKey, ProjectStartedEventArgs startedEvent, ProjectStartedEventMinimumFields parentProjectStartedEvent)
            {
                targetNames = startedEvent.TargetNames;
                projectFile = startedEvent.ProjectFile;
                showProjectFinishedEvent = false;
                errorInProject = false;
                projectId = startedEvent.ProjectId;
                buildEventContext = startedEvent.BuildEventContext;
                this.parentProjectStartedEvent = parentProjectStartedEvent;
                projectFullKey = new ProjectFullKey(projectKey, entryPointKey);

                timeStamp = startedEvent.Timestamp;
            }

            internal int EntryPointKey => projectFullKey.EntryPointKey;

            internal bool ErrorInProject
            {
                get => errorInProject;
                set => errorInProject = value;
            }

            /// <summary>
            /// Uses ToString without a verbosity, so the entry-point count appears whenever it is
            /// above 1.
            /// </summary>
            internal string FullProjectKey => projectFullKey.ToString();

            internal ProjectStartedEventMinimumFields ParentProjectStartedEvent => parentProjectStartedEvent;

            internal BuildEventContext ProjectBuildEventContext => buildEventContext;

            internal string ProjectFile => projectFile;

            internal int ProjectId => projectId;

            internal int ProjectKey => projectFullKey.ProjectKey;

            internal bool ShowProjectFinishedEvent
            {
                get => showProjectFinishedEvent;
                set => showProjectFinishedEvent = value;
            }

            internal string TargetNames => targetNames;

            internal DateTime TimeStamp => timeStamp;
        }

        /// <summary>
        /// Summary grouping key: the project of an event (NodeId and ProjectContextId) plus the
        /// name of the target the event occurred in.
        /// </summary>
        private class ErrorWarningSummaryDictionaryKey
        {
            private readonly BuildEventContext entryPointContext;

            private readonly string targetName;

            internal ErrorWarningSummaryDictionaryKey(BuildEventContext entryPoint, string targetName)
            {
                entryPointContext = entryPoint;

                // replace null with string.empty
                // otherwise "Compare" will fail on a null
                this.targetName = targetName ?? string.Empty;
            }

            public override bool Equals(object obj)
            {
                var objAsKey = obj as ErrorWarningSummaryDictionaryKey;

                if (objAsKey == null)
                {
                    return false;
                }

                // Target names compare case-insensitively, so events in "Build" and "build" of the
                // same project fall into one group.
                return ComparerContextNodeId.Instance.Equals(entryPointContext, objAsKey.EntryPointContext) &&
                    (string.Compare(targetName, objAsKey.TargetName, StringComparison.OrdinalIgnoreCase) == 0);
            }

            public override int GetHashCode()
            {
                return entryPointContext.GetHashCode() + targetName.GetHashCode();
            }

            internal BuildEventContext EntryPointContext => entryPointContext;

            internal string TargetName => targetName;
        }

        /// <summary>
        /// Set by BuildStartedHandler; until then MessageHandler never defers messages.
        /// </summary>
        private bool _buildHasStarted;

        /// <summary>
        /// Root of the output tree: top-level project nodes plus lines from contexts that map to no
        /// project node. FlushProjectMessages walks only this list.
        /// </summary>
        private readonly List<Message> _cachedMessages = new List<Message>();

        private readonly BuildEventManager _buildEventManager;

        /// <summary>
        /// Messages that arrived for a project context with no project record yet, keyed by that
        /// context; ProjectStartedHandler replays them when the matching start arrives.
        /// </summary>
        private readonly Dictionary<BuildEventContext, List<BuildMessageEventArgs>> _deferredMessages;

        /// <summary>
        /// Every project node by display key, so WriteProjectMessage can find the list to append to
        /// and PrepareCacheForProject can attach a child to its parent.
        /// </summary>
        private readonly Dictionary<ProjectFullKey, ProjectMessage> _cacheProjectMessages = new Dictionary<ProjectFullKey, ProjectMessage>();
        /// <summary>
        /// Key of the project whose prefix was written last; GetLinePrefix returns a prefix only
        /// when the key changes.
        /// </summary>
        private ProjectFullKey _lastProjectFullKey;

        public ParallelLogger()
        {
            _buildEventManager = new BuildEventManager();

            _deferredMessages = new Dictionary<BuildEventContext, List<BuildMessageEventArgs>>();

            // No global last project so set them to an impossible project context id.
            _lastProjectFullKey = new ProjectFullKey(-1, -1);
        }

        /// <summary>
        /// Node-aware entry point that records the node count before the rest of initialisation.
        /// With a single node, GetLinePrefix returns no prefix at all.
        /// </summary>
        public void Initialize(IEventSource eventSource, int nodeCount)
        {
            this.NumberOfProcessors = nodeCount;
            this.Initialize(eventSource);
        }

        protected override void BuildStartedHandler(object sender, BuildStartedEventArgs args)
        {
            _buildHasStarted = true;
        }

        /// <summary>
        /// FlushProjectMessages runs first, so the buffered project output comes before the
        /// deferred messages, the summary and the totals.
        /// </summary>
        protected override void BuildFinishedHandler(object sender, BuildFinishedEventArgs args)
        {
            FlushProjectMessages();

            // Anything still here had a project context whose ProjectStarted never reached this
            // logger. At Detailed and above each message is passed to WriteMessage; at Normal only
            // a notice is written.
            if (_deferredMessages.Count > 0)
            {
                if (IsVerbosityAtLeast(LoggerVerbosity.Detailed))
                {
                    Write(MessageTag.Message, "Deferred Messages");
                    foreach (var deferredMessageList in _deferredMessages.Values)
                    {
                        foreach (var deferredMessage in deferredMessageList)
                        {
                            this.WriteMessage(deferredMessage);
                        }
                    }
                }
                else if (IsVerbosityAtLeast(LoggerVerbosity.Normal))
                {
                    Write(MessageTag.Message, "Some messages did not display because they were not associated with any ProjectStarted events. Use diagnostic verbosity to view these messages.");
                }
            }

            if (IsVerbosityAtLeast(LoggerVerbosity.Normal))
            {
                Write(MessageTag.Message, null);
                Write(MessageTag.BuildFinished, args.Message);
            }

            // At Normal and above the summary is grouped by project callstack and target and
            // followed by the counts; below Normal it is a flat list.
            if (ShowSummary)
            {
                if (IsVerbosityAtLeast(LoggerVerbosity.Normal))
                {
                    this.ShowNestedErrorWarningSummary();
                    Write(MessageTag.Message, null);
                    Write(MessageTag.Message, "{0} Warning(s)", BuildWarningList.Count);
                    Write(MessageTag.Message, "{0} Error(s)", BuildErrorList.Count);
                }
                else
                {
                    this.ShowFlatErrorWarningSummary();
                }
            }

            // Warning and error counts go to WriteMetric at every verbosity.
            WriteMetric("Compiler", "Warning", BuildWarningList.Count);
            WriteMetric("Compiler", "Error", BuildErrorList.Count);

            if (IsVerbosityAtLeast(LoggerVerbosity.Normal))
            {
                Write(MessageTag.Message, null);
                // Elapsed time runs from BuildStartTime to the finish event's timestamp.
                Write(MessageTag.Message, $"Time Elapsed {Utilities.FormatTimeSpan(args.Timestamp - BuildStartTime)}");
            }
        }

        /// <summary>
        /// Flat summary: every warning, then every error, between a TargetStart and a TargetEnd
        /// line; nothing is written when both lists are empty.
        /// </summary>
        private void ShowFlatErrorWarningSummary()
        {
            if (BuildWarningList.Count > 0 || BuildErrorList.Count > 0)
            {
                Write(MessageTag.TargetStart, "Build summary");
                Write(MessageTag.Message, null);
                try
                {
                    if (BuildWarningList.Count > 0)
                    {
                        foreach (var buildWarningEvent in BuildWarningList)
                        {
                            Write(MessageTag.DisplayWarning, FormatWarningEvent(buildWarningEvent));
                        }
                    }
                    if (BuildErrorList.Count > 0)
                    {
                        foreach (var buildErrorEvent in BuildErrorList)
                        {
                            Write(MessageTag.DisplayError, FormatErrorEvent(buildErrorEvent));
                        }
                    }
                }
                finally
                {
                    // The finally writes the closing TargetEnd even if formatting an event throws,
                    // so the block is not left open.
                    Write(MessageTag.TargetEnd, string.Empty);
                }
            }
        }

        /// <summary>
        /// Warnings and errors are summarised in two separate passes, and each pass prints its own
        /// callstacks.
        /// </summary>
        private void ShowNestedErrorWarningSummary()
        {
            if (BuildWarningList.Count > 0)
            {
                this.ShowErrorWarningSummary(BuildWarningList);
            }

            if (BuildErrorList.Count > 0)
            {
                this.ShowErrorWarningSummary(BuildErrorList);
            }
        }

        /// <summary>
        /// Groups events by project and target name, then writes each group under the project
        /// callstack and a "(target) -&gt;" line. An event whose target record is gone gets an
        /// empty target name and no target line.
        /// </summary>
        private void ShowErrorWarningSummary<T>(IEnumerable<T> events) where T : BuildEventArgs
        {
            var errorsGroupedByFollowProjectStackAndTargetName = new Dictionary<ErrorWarningSummaryDictionaryKey, List<T>>();

            foreach (var buildEvent in events)
            {
                string eventTargetName = null;
                // The lookup uses the event's full context; the comparer ignores TaskId, so events
                // raised from tasks still find their target.
                var targetStartedEvent = _buildEventManager.GetTargetStartedEvent(buildEvent.BuildEventContext);

                if (targetStartedEvent != null)
                {
                    eventTargetName = targetStartedEvent.TargetName;
                }

                var dictionaryKey = new ErrorWarningSummaryDictionaryKey(buildEvent.BuildEventContext, eventTargetName);

                if (errorsGroupedByFollowProjectStackAndTargetName.ContainsKey(dictionaryKey) == false)
                {
                    errorsGroupedByFollowProjectStackAndTargetName.Add(dictionaryKey, new List<T>());
                }

                errorsGroupedByFollowProjectStackAndTargetName[dictionaryKey].Add(buildEvent);
            }

            // keep track of the previous entry point context
            // so a callstack is printed only we get to a new entry point context,
            // otherwise we assume the callstack has already been printed.
            BuildEventContext previousEntryPointContext = null;
            string lastTargetName = null;

            foreach (var errorGroup in errorsGroupedByFollowProjectStackAndTargetName)
            {
                // The callstack is written whenever the group's project context differs from the
                // previous group's.
                if (previousEntryPointContext != errorGroup.Key.EntryPointContext)
                {
                    Write(MessageTag.Message, null);

                    foreach (var projectCallstack in _buildEventManager.ProjectCallStackFromProject(errorGroup.Key.EntryPointContext))
                    {
                        Write(MessageTag.Message, projectCallstack);
                    }

                    previousEntryPointContext = errorGroup.Key.EntryPointContext;
                }

                // The target line is written when the target name changes, compared
                // case-insensitively; an empty name updates lastTargetName but prints nothing.
                if (string.Compare(lastTargetName, errorGroup.Key.TargetName, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    if (!string.IsNullOrEmpty(errorGroup.Key.TargetName))
                    {
                        Write(MessageTag.Message, "({0} target) -> ", errorGroup.Key.TargetName);
                    }

                    lastTargetName = errorGroup.Key.TargetName;
                }

                foreach (var targetEvent in errorGroup.Value)
                {
                    // T is constrained only to BuildEventArgs, so each event is matched to error
                    // or warning at run time, and other types are skipped.
                    var targetEventAsBuildError = targetEvent as BuildErrorEventArgs;
                    var targetEventAsBuildWarning = targetEvent as BuildWarningEventArgs;

                    if (targetEventAsBuildError != null)
                    {
                        Write(MessageTag.DisplayError, FormatErrorEvent(targetEventAsBuildError));
                    }
                    else if (targetEventAsBuildWarning != null)
                    {
                        Write(MessageTag.DisplayWarning, FormatWarningEvent(targetEventAsBuildWarning));
                    }
                }
            }
        }

        /// <summary>
        /// Order matters here. The record must exist before PrepareCacheForProject, which reads the
        /// project's key from it. It must also exist before the deferred messages are replayed, so
        /// that MessageHandler now finds the project and does not defer them again.
        /// </summary>
        protected override void ProjectStartedHandler(object sender, ProjectStartedEventArgs args)
        {
            _buildEventManager.AddProjectStartedEvent(args);
            PrepareCacheForProject(args);

            if (_deferredMessages.ContainsKey(args.BuildEventContext))
            {
                foreach (var deferredMessage in _deferredMessages[args.BuildEventContext])
                {
                    MessageHandler(sender, deferredMessage);
                }
                _deferredMessages.Remove(args.BuildEventContext);
            }

            // At Diagnostic the header is written at once instead of waiting for output inside the
            // project.
            if (Verbosity == LoggerVerbosity.Diagnostic)
            {
                DisplayDeferredProjectStartedEvent(args.BuildEventContext);
            }
        }

        /// <summary>
        /// Writes the Done line only for projects whose header was shown, so projects that produced
        /// no visible output leave no lines; the record is then dropped unless it was flagged.
        /// </summary>
        protected override void ProjectFinishedHandler(object sender, ProjectFinishedEventArgs args)
        {
            var startedEvent = _buildEventManager.GetProjectStartedEvent(args.BuildEventContext);

            if (IsVerbosityAtLeast(LoggerVerbosity.Normal) && startedEvent.ShowProjectFinishedEvent)
            {
                // Setting the last key to this project first makes GetLinePrefix see an unchanged
                // key and return an empty prefix.
                _lastProjectFullKey = GetFullProjectKey(args.BuildEventContext);
                var prefix = GetLinePrefix(args.BuildEventContext, args.Timestamp);
                var targets = startedEvent.TargetNames;
                var projFile = startedEvent.ProjectFile ?? string.Empty;
                var tag = args.Succeeded ? MessageTag.ProjectEnd : MessageTag.ProjectError;
                var success = args.Succeeded ? string.Empty : " -- FAILED";
                if (string.IsNullOrEmpty(targets))
                {
                    this.WriteProjectMessage(args.BuildEventContext, MessageTag.Message, "{0}Done Building Project \"{1}\" (default targets){2}.", prefix, projFile, success);
                }
                else
                {
                    this.WriteProjectMessage(args.BuildEventContext, MessageTag.Message, "{0}Done Building Project \"{1}\" ({2} target(s)){3}.", prefix, projFile, targets, success);
                }
                // A separate empty line carries the ProjectEnd or ProjectError tag after the Done
                // text.
                this.WriteProjectMessage(args.BuildEventContext, tag, null);
            }

            _buildEventManager.RemoveProjectStartedEvent(args.BuildEventContext);
        }

        /// <summary>
        /// Only records the target; its header is written later, and only when something inside it
        /// produces output at Detailed or above.
        /// </summary>
        protected override void TargetStartedHandler(object sender, TargetStartedEventArgs args)
        {
            _buildEventManager.AddTargetStartedEvent(args);
        }

        /// <summary>
        /// At Detailed and above, a finished line is written only when the target's header was
        /// shown; below Detailed, an empty TargetEnd line is written when SentTargetStartMessage is
        /// set.
        /// </summary>
        protected override void TargetFinishedHandler(object sender, TargetFinishedEventArgs args)
        {
            if (IsVerbosityAtLeast(LoggerVerbosity.Detailed))
            {
                var targetStartedEvent = _buildEventManager.GetTargetStartedEvent(args.BuildEventContext);
                if (targetStartedEvent.ShowTargetFinishedEvent)
                {
                    // As in ProjectFinishedHandler, this makes the following prefix empty.
                    _lastProjectFullKey = GetFullProjectKey(args.BuildEventContext);
                    var prefix = GetLinePrefix(args.BuildEventContext, args.Timestamp);
                    var tag = args.Succeeded ? MessageTag.TargetEnd : MessageTag.TargetError;
                    if (IsVerbosityAtLeast(LoggerVerbosity.Diagnostic))
                    {
                        this.WriteProjectMessage(args.BuildEventContext, tag, "{0}{1}: (TargetId:{2})", prefix, args.Message, args.BuildEventContext.TargetId);
                    }
                    else
                    {
                        this.WriteProjectMessage(args.BuildEventContext, tag, "{0}{1}", prefix, args.Message);
                    }
                }
            }
            else
            {
                var targetStartedEvent = _buildEventManager.GetTargetStartedEvent(args.BuildEventContext);
                if (targetStartedEvent != null && targetStartedEvent.SentTargetStartMessage)
                {
                    this.WriteProjectMessage(args.BuildEventContext, MessageTag.TargetEnd, null);
                }
            }

            // Removal is attempted at every verbosity, but flagged targets are kept for the
            // summary.
            _buildEventManager.RemoveTargetStartedEvent(args.BuildEventContext);
        }

        /// <summary>
        /// Task lines appear only at Detailed and above; pending project and target headers are
        /// written first so the task line lands under them.
        /// </summary>
        protected override void TaskStartedHandler(object sender, TaskStartedEventArgs args)
        {
            if (IsVerbosityAtLeast(LoggerVerbosity.Detailed) == false)
            {
                return;
            }

            DisplayDeferredStartedEvents(args.BuildEventContext);
            var prefix = GetLinePrefix(args.BuildEventContext, args.Timestamp);

            if (IsVerbosityAtLeast(LoggerVerbosity.Diagnostic))
            {
                this.WriteProjectMessage(args.BuildEventContext, MessageTag.TaskStart, "{0}{1} (TaskId:{2})", prefix, args.Message, args.BuildEventContext.TaskId);
            }
            else
            {
                this.WriteProjectMessage(args.BuildEventContext, MessageTag.TaskStart, prefix + args.Message);
            }
        }

        protected override void TaskFinishedHandler(object sender, TaskFinishedEventArgs args)
        {
            if (IsVerbosityAtLeast(LoggerVerbosity.Detailed))
            {
                var prefix = GetLinePrefix(args.BuildEventContext, args.Timestamp);
                var tag = args.Succeeded ? MessageTag.TaskEnd : MessageTag.TaskError;
                if (IsVerbosityAtLeast(LoggerVerbosity.Diagnostic))
                {
                    this.WriteProjectMessage(args.BuildEventContext, tag, "{0}{1} (TaskId:{2})", prefix, args.Message, args.BuildEventContext.TaskId);
                }
                else
                {
                    this.WriteProjectMessage(args.BuildEventContext, tag, prefix + args.Message);
                }
            }
        }

        /// <summary>
        /// Adds the error once, then flags the project chain and the target so their records
        /// survive for the summary. Next it writes any pending headers and buffers the formatted
        /// error. The line prefix is used only at Normal and above.
        /// </summary>
        protected override void ErrorHandler(object sender, BuildErrorEventArgs args)
        {
            if (BuildErrorList.Contains(args) == false)
            {
                BuildErrorList.Add(args);
            }

            _buildEventManager.SetErrorWarningFlagOnCallstack(args.BuildEventContext);

            var targetStartedEvent = _buildEventManager.GetTargetStartedEvent(args.BuildEventContext);
            if (targetStartedEvent != null)
            {
                targetStartedEvent.ErrorInTarget = true;
            }

            DisplayDeferredStartedEvents(args.BuildEventContext);
            var prefix = IsVerbosityAtLeast(LoggerVerbosity.Normal) ? GetLinePrefix(args.BuildEventContext, args.Timestamp) : string.Empty;

            this.WriteProjectMessage(args.BuildEventContext, MessageTag.Error, prefix + FormatErrorEvent(args));
        }

        /// <summary>
        /// Same steps as ErrorHandler; a warning also sets ErrorInTarget, so warnings keep target
        /// records as well.
        /// </summary>
        protected override void WarningHandler(object sender, BuildWarningEventArgs args)
        {
            if (BuildWarningList.Contains(args) == false)
            {
                BuildWarningList.Add(args);
            }

            _buildEventManager.SetErrorWarningFlagOnCallstack(args.BuildEventContext);

            var targetStartedEvent = _buildEventManager.GetTargetStartedEvent(args.BuildEventContext);
            if (targetStartedEvent != null)
            {
                targetStartedEvent.ErrorInTarget = true;
            }

            DisplayDeferredStartedEvents(args.BuildEventContext);
            var prefix = IsVerbosityAtLeast(LoggerVerbosity.Normal) ? GetLinePrefix(args.BuildEventContext, args.Timestamp) : string.Empty;

            this.WriteProjectMessage(args.BuildEventContext, MessageTag.Warning, prefix + FormatWarningEvent(args));
        }

        /// <summary>
        /// Filters by importance against verbosity, defers messages whose project has not started
        /// yet, and otherwise writes pending headers and then the message.
        /// </summary>
        protected override void MessageHandler(object sender, BuildMessageEventArgs args)
        {
            // Task command lines are dropped below Detailed whatever their importance.
            if ((args is TaskCommandLineEventArgs) && Verbosity < LoggerVerbosity.Detailed)
            {
                return;
            }

            // Low importance needs Detailed, Normal needs Normal and High needs Minimal; for
            // example, a Low message at Normal verbosity is dropped.
            if ((args.Importance == MessageImportance.Low && IsVerbosityAtLeast(LoggerVerbosity.Detailed)) ||
                (args.Importance == MessageImportance.Normal && IsVerbosityAtLeast(LoggerVerbosity.Normal)) ||
                (args.Importance == MessageImportance.High && IsVerbosityAtLeast(LoggerVerbosity.Minimal)))
            {
                // Deferred only after BuildStarted, for a valid project context without a project
                // record, and at Normal or above; below Normal such a message goes straight to
                // WriteMessage and lands in the root list.
                if (_buildHasStarted && (args.BuildEventContext.ProjectContextId != BuildEventContext.InvalidProjectContextId) && _buildEventManager.GetProjectStartedEvent(args.BuildEventContext) == null && IsVerbosityAtLeast(LoggerVerbosity.Normal))
                {
                    if (_deferredMessages.ContainsKey(args.BuildEventContext) == false)
                    {
                        _deferredMessages.Add(args.BuildEventContext, new List<BuildMessageEventArgs>());
                    }
                    _deferredMessages[args.BuildEventContext].Add(args);
                    return;
                }

                DisplayDeferredStartedEvents(args.BuildEventContext);
                WriteMessage(args);
            }
        }

        /// <summary>
        /// Custom events are shown only at Detailed and above, and only when they carry text.
        /// </summary>
        protected override void CustomEventHandler(object sender, CustomBuildEventArgs args)
        {
            if ((IsVerbosityAtLeast(LoggerVerbosity.Detailed) == false) || (args.Message == null))
            {
                return;
            }

            DisplayDeferredStartedEvents(args.BuildEventContext);
            var prefix = GetLinePrefix(args.BuildEventContext, args.Timestamp);

            this.WriteProjectMessage(args.BuildEventContext, MessageTag.Message, prefix + args.Message);
        }

        /// <summary>
        /// Diagnostic output adds the TaskId when the message came from a task; Detailed adds only
        /// the prefix; lower verbosities buffer the bare text.
        /// </summary>
        private void WriteMessage(BuildMessageEventArgs messageEventArgs)
        {
            var message = messageEventArgs.Message ?? string.Empty;
            if (IsVerbosityAtLeast(LoggerVerbosity.Diagnostic) && (messageEventArgs.BuildEventContext.TaskId != BuildEventContext.InvalidTaskId))
            {
                var prefix = GetLinePrefix(messageEventArgs.BuildEventContext, messageEventArgs.Timestamp);
                this.WriteProjectMessage(messageEventArgs.BuildEventContext, MessageTag.Message, "{0}{1} (TaskId:{2})", prefix, message, messageEventArgs.BuildEventContext.TaskId);
            }
            else if (IsVerbosityAtLeast(LoggerVerbosity.Detailed))
            {
                var prefix = GetLinePrefix(messageEventArgs.BuildEventContext, messageEventArgs.Timestamp);
                this.WriteProjectMessage(messageEventArgs.BuildEventContext, MessageTag.Message, "{0}{1}", prefix, message);
            }
            else
            {
                this.WriteProjectMessage(messageEventArgs.BuildEventContext, MessageTag.Message, message);
            }
        }

        /// <summary>
        /// Returns a prefix only when the project differs from the last one prefixed, so
        /// consecutive lines from one project share a single prefix. Unknown contexts map to key
        /// 0:0, which counts as a project here too.
        /// </summary>
        private string GetLinePrefix(BuildEventContext context, DateTime eventTimeStamp)
        {
            var fullKey = this.GetFullProjectKey(context);

            if (_lastProjectFullKey.Equals(fullKey))
            {
                return string.Empty;
            }

            // Updated before formatting, so the next call for the same project returns an empty
            // string.
            _lastProjectFullKey = fullKey;
        
            return GetLinePrefix(this.GetFullProjectKey(context).ToString(this.Verbosity), eventTimeStamp);
        }

        /// <summary>
        /// Formats the prefix for multi-node builds. The key is right-aligned in five characters:
        /// at Detailed, key "3" without a timestamp gives "     3&gt;". At Normal the key is blank,
        /// which gives seven spaces. Diagnostic puts a timestamp in front.
        /// </summary>
        private string GetLinePrefix(string key, DateTime eventTimeStamp)
        {
            const int PrefixWidth = 5;

            if (NumberOfProcessors != 1)
            {
                string timeStamp = String.Empty;
                if (IsVerbosityAtLeast(LoggerVerbosity.Diagnostic))
                {
                    timeStamp = Utilities.FormatTimeStamp(eventTimeStamp);
                }

                if (IsVerbosityAtLeast(LoggerVerbosity.Detailed))
                {
                    return String.Format(System.Globalization.CultureInfo.CurrentCulture, "{0} {1," + PrefixWidth + ":s}>", timeStamp, key);
                }
                return String.Format(System.Globalization.CultureInfo.CurrentCulture, "{0} {1," + PrefixWidth + ":s} ", timeStamp, String.Empty);
            }
            // With exactly one node no prefix is used.
            return String.Empty;
        }

        /// <summary>
        /// Writes headers that were held back: the project header from Normal verbosity up, the
        /// target header from Detailed up. Each header is written once, guarded by its
        /// Show...FinishedEvent flag.
        /// </summary>
        private void DisplayDeferredStartedEvents(BuildEventContext buildEventContext)
        {
            if (IsVerbosityAtLeast(LoggerVerbosity.Normal))
            {
                DisplayDeferredProjectStartedEvent(buildEventContext);
            }

            if (IsVerbosityAtLeast(LoggerVerbosity.Detailed))
            {
                DisplayDeferredTargetStartedEvent(buildEventContext);
            }
        }

        /// <summary>
        /// The flags are set before anything else, so the recursive call below, which reaches this
        /// method again with the same target context, stops at the flag check.
        /// </summary>
        private void DisplayDeferredTargetStartedEvent(BuildEventContext buildEventContext)
        {
            var targetStartedEvent = _buildEventManager.GetTargetStartedEvent(buildEventContext);
            if (targetStartedEvent != null && targetStartedEvent.ShowTargetFinishedEvent == false)
            {
                targetStartedEvent.ShowTargetFinishedEvent = true;
            	targetStartedEvent.SentTargetStartMessage = true;

                // Writes the project header and its ancestors' headers first, so the target header
                // follows its project's.
                DisplayDeferredStartedEvents(targetStartedEvent.ProjectBuildEventContext);

                var prefix = GetLinePrefix(targetStartedEvent.ProjectBuildEventContext, targetStartedEvent.TimeStamp);
                string projFile = _buildEventManager.GetProjectStartedEvent(buildEventContext).ProjectFile ?? string.Empty;
                string targetName;
                if (IsVerbosityAtLeast(LoggerVerbosity.Diagnostic))
                {
                    // Diagnostic appends the TargetId of the target's context to the name.
                    targetName = string.Format("{0}: (TargetId:{1})", targetStartedEvent.TargetName, targetStartedEvent.ProjectBuildEventContext.TargetId);
                }
                else
                {
                    targetName = targetStartedEvent.TargetName;
                }
                if (IsVerbosityAtLeast(LoggerVerbosity.Detailed))
                {
                    this.WriteProjectMessage(buildEventContext, MessageTag.TargetStart, "{0}Target \"{1}\" in file \"{2}\" from project \"{3}\":", prefix, targetName, targetStartedEvent.TargetFile, projFile);
                }
                else
                {
                    this.WriteProjectMessage(buildEventContext, MessageTag.TargetStart, "{0}Target {1} from project \"{2}\":", prefix, targetName, projFile);
                }
            }
        }

        /// <summary>
        /// Writes a project's header once, after first writing its parents' headers, so nested
        /// projects appear outermost first.
        /// </summary>
        private void DisplayDeferredProjectStartedEvent(BuildEventContext buildEventContext)
        {
            var startedEvent = _buildEventManager.GetProjectStartedEvent(buildEventContext);

            if (startedEvent != null && startedEvent.ShowProjectFinishedEvent == false)
            {
                startedEvent.ShowProjectFinishedEvent = true;

                var parentProjectStartedEvent = startedEvent.ParentProjectStartedEvent;
                if (parentProjectStartedEvent != null)
                {
                    DisplayDeferredStartedEvents(parentProjectStartedEvent.ProjectBuildEventContext);
                }

                string projFile = startedEvent.ProjectFile ?? string.Empty;
                string parentFile = parentProjectStartedEvent != null ? parentProjectStartedEvent.ProjectFile : null;
                string targets = startedEvent.TargetNames;
                int nodeId = startedEvent.ProjectBuildEventContext.NodeId;

                // A root project gets "Project ... on node N"; a child is described as being built
                // by its parent, with both display keys.
                if (parentFile == null)
                {
                    // This overload takes the key string directly and does not update
                    // _lastProjectFullKey.
                    var prefix = GetLinePrefix(startedEvent.FullProjectKey, startedEvent.TimeStamp);
                    if (string.IsNullOrEmpty(targets))
                    {
                        this.WriteProjectMessage(buildEventContext, MessageTag.ProjectStart, "{0}Project \"{1}\" on node {2} (default targets).", prefix, projFile, nodeId);
                    }
                    else
                    {
                        this.WriteProjectMessage(buildEventContext, MessageTag.ProjectStart, "{0}Project \"{1}\" on node {2} ({3} target(s)).", prefix, projFile, nodeId, targets);
                    }
                }
                else
                {
                    // The prefix shows the parent's key and timestamp.
                    var parentPrefix = GetLinePrefix(parentProjectStartedEvent.FullProjectKey, parentProjectStartedEvent.TimeStamp);
                    if (string.IsNullOrEmpty(targets))
                    {
                        this.WriteProjectMessage(buildEventContext, MessageTag.ProjectStart, "{0}Project \"{1}\" ({2}) is building \"{3}\" ({4}) on node {5} (default targets).", parentPrefix, parentFile, parentProjectStartedEvent.FullProjectKey, projFile, startedEvent.FullProjectKey, nodeId);
                    }
                    else
                    {
                        this.WriteProjectMessage(buildEventContext, MessageTag.ProjectStart, "{0}Project \"{1}\" ({2}) is building \"{3}\" ({4}) on node {5} ({6} target(s)).", parentPrefix, parentFile, parentProjectStartedEvent.FullProjectKey, projFile, startedEvent.FullProjectKey, nodeId, targets);
                    }
                }
            }
        }

        /// <summary>
        /// Display key of the project a context belongs to. A null or unknown context, including
        /// one whose project already finished without errors, gives 0:0. No project node uses 0:0,
        /// so such lines go to the root list.
        /// </summary>
        private ProjectFullKey GetFullProjectKey(BuildEventContext context)
        {
            ProjectStartedEventMinimumFields startedEvent = null;

            if (context != null)
            {
                startedEvent = _buildEventManager.GetProjectStartedEvent(context);
            }

            // If we don't have a project started event, just use 0:0 for project index + project target index
            if (startedEvent == null)
            {
                return new ProjectFullKey(0, 0);
            }
            else
            {
                return new ProjectFullKey(startedEvent.ProjectKey, startedEvent.EntryPointKey);
            }
        }

        /// <summary>
        /// Creates the buffer node for a newly started project. A project whose parent context is
        /// its own or BuildEventContext.Invalid becomes a top-level node. Otherwise the node is
        /// attached at the current end of its parent's list, if the parent's node exists.
        /// </summary>
        private void PrepareCacheForProject(ProjectStartedEventArgs args)
        {
            ProjectFullKey projectFullKey = this.GetFullProjectKey(args.BuildEventContext);
            ProjectMessage projectMessage = new ProjectMessage(projectFullKey);
            _cacheProjectMessages.Add(projectFullKey, projectMessage);

            if ((args.BuildEventContext == args.ParentProjectBuildEventContext) || args.ParentProjectBuildEventContext.Equals(BuildEventContext.Invalid))
            {
                _cachedMessages.Add(projectMessage);
                return;
            }

            ProjectFullKey parentKey = this.GetFullProjectKey(args.ParentProjectBuildEventContext);
            if (_cacheProjectMessages.ContainsKey(parentKey))
            {
                _cacheProjectMessages[parentKey].Messages.Add(projectMessage);
            }
        }

        /// <summary>
        /// Appends text to the buffer of the context's project node, or to the root list when there
        /// is none. The text is trimmed and stored as one StringMessage per line; null is stored as
        /// one empty line.
        /// </summary>
        protected void WriteProjectMessage(BuildEventContext context, MessageTag tag, string message)
        {
            ProjectFullKey fullKey = this.GetFullProjectKey(context);

            List<Message> messages = _cachedMessages;
            if (_cacheProjectMessages.ContainsKey(fullKey))
            {
                messages = _cacheProjectMessages[fullKey].Messages;
            }

            message = message == null ? string.Empty : message.Trim();
            foreach (var line in message.Split(new[] { Environment.NewLine }, StringSplitOptions.None))
            {
                messages.Add(new StringMessage(tag, line));
            }
        }

        /// <summary>
        /// string.Format here uses the current culture before the text is buffered.
        /// </summary>
        protected void WriteProjectMessage(BuildEventContext context, MessageTag tag, string message, params object[] args)
        {
            WriteProjectMessage(context, tag, string.Format(message, args));
        }

        /// <summary>
        /// Writes the whole buffered tree through Write, depth-first from the root list.
        /// </summary>
        protected void FlushProjectMessages()
        {
            foreach (var message in _cachedMessages)
            {
                message.Write(Write);
            }
        }
    }
}
