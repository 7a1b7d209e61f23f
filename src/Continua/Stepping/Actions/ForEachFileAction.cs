/*
 * Steps through the files matched by a root directory and a set of patterns, one file per
 * iteration, and can write each file's full path and name into chosen build variables. Initialise
 * resets the cursor and drops the cached list. The first call to CanContinue, GetIterationText or
 * MoveNext then builds the list through GetArrayOfItems, and later calls reuse it until the next
 * Initialise. CanContinue checks the cursor against the list and sets the variables for the
 * current file, GetIterationText supplies the log text for that file, and MoveNext advances the
 * cursor. Validate checks the configured text fields before any run.
 */
using Continua.API.PlugIns;
using Continua.Common.Expressions;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Exceptions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using Continua.Shared.Variables;
using Continua.Stepping.Common;
using Continua.Stepping.Variables;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Action = Continua.Stepping.Common.Action;

namespace Continua.Stepping.Actions
{
    /// <summary>
    /// Step which iterates over a collection of item, i.e files on disk.
    /// </summary>
    [PlugIn("Flow Control", "For Each File", Order = 2, DefaultInstanceName = "For Each File ['${RootDirectory}', '${FilePatterns}']", HelpUrlKey = "ForEachFileActionHelp", HelpUrlResource = "Continua.Stepping.ActionResources", Keywords = "foreach,iterate")]
    [PlugInGroupOrder("Options", 1)]
    [DataContract]
    public class ForEachFileAction : Action, IIterable<IBuildSteppingContext>, IParent
    {
        /// <summary>
        /// Cached and sorted matches for the current run. Null means the list is not built yet, so
        /// GetArrayOfItems scans the disk once and later calls reuse the result until Initialise
        /// clears it.
        /// </summary>
        private List<FileInformation> _listOfFiles;
        /// <summary>
        /// Zero-based index of the current file in _listOfFiles. MoveNext increments it, and once
        /// it reaches the list count the iteration ends.
        /// </summary>
        private int _currentIteration;

        public ForEachFileAction()
        {
        }

        /// <summary>
        /// GetArrayOfItems expands this value and anchors it to the workspace before matching.
        /// Validate rejects a blank value.
        /// </summary>
        [DataMember(Order = 2)]
        [PlugInProperty("Files", "Root Directory", Type = PlugInPropertyType.Text, IsRequired = true, Expandable = true, PlaceHolderText = "$Source.MyRepository$\\src", Description = "Directory containing files to iterate over.")]
        public string RootDirectory { get; set; }

        /// <summary>
        /// GetArrayOfItems expands every entry and hands them all to the file matcher together.
        /// Validate needs at least one non-blank entry and skips blank ones.
        /// </summary>
        [DataMember(Order = 1)]
        [PlugInProperty("Settings", "File Patterns", Type = PlugInPropertyType.Memo, Order = 1, Expandable = true, Patternable = true, Size = 8, IsRequired = true, PlaceHolderText = "**", Description = "Enter a list of file paths or patterns matching files to iterate over.<br /><b>Note:</b> Ensure that the number of matching files is limited to the minimum you require. Too many iterations can affect build log performance.")]
        public string[] FilePatterns { get; set; }

        /// <summary>
        /// When this is empty, CanContinue does not set the path. When it is set, the current
        /// file's full path is written on each iteration, and a failure to write it ends the loop.
        /// </summary>
        [DataMember(Order = 2)]
        [PlugInProperty("Settings", "File Path Variable", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(VariableNameValueOptionsGetter), ValueOptionsGetterBlankSelectionText = "(Ignore file path)", Order = 2, Group = "Options", UseSmallInputBox = true, Description = "Select the name of the build variable to set with the path of the current file. Expression variables which cannot be modified are not listed.")]
        public string FilePathVariable { get; set; }

        /// <summary>
        /// This works like FilePathVariable but receives the file name only. It is set after the
        /// path, so if setting the path fails, the name is never set.
        /// </summary>
        [DataMember(Order = 3)]
        [PlugInProperty("Settings", "File Name Variable", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(VariableNameValueOptionsGetter), ValueOptionsGetterBlankSelectionText = "(Ignore file name)", Group = "Options", Order = 3, UseSmallInputBox = true, Description = "Select the name of the build variable to set with the name of the current file. Expression variables which cannot be modified are not listed.")]
        public string FileNameVariable { get; set; }

        /// <summary>
        /// Picks the sort in GetArrayOfItems. Default, like any value without a case in the switch,
        /// keeps the order the matcher returned.
        /// </summary>
        [DataMember(Order = 4)]
        [PlugInProperty("Options", "Order By", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Group = "Options", Order = 4, Default = nameof(Actions.FileOrder.Default))]
        public FileOrder FileOrder { get; set; }

        /// <summary>
        /// Swaps the comparison arguments for whichever sort is chosen. It has no effect when
        /// FileOrder is Default, because then no sort runs.
        /// </summary>
        [DataMember(Order = 5)]
        [PlugInProperty("Options", "Descending order", Type = PlugInPropertyType.Boolean, Group = "Options", Order = 5)]
        [VisibilityRule(nameof(FileOrder), PlugInRuleOperator.NotEqualTo, nameof(Actions.FileOrder.Default))]
        public bool DescendingFileOrder { get; set; }

        /// <summary>
        /// Nothing gives no text and skips the file scan. FilePath logs the full path, and any
        /// other value logs the file name.
        /// </summary>
        [DataMember(Order = 4)]
        [PlugInProperty("Options", "Log Iteration Text", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Group = "Options", UseSmallInputBox = true, Description = "Select text to write to the build log for each iteration.", Order = 6, Default = nameof(Actions.LogTextOption.FilePath))]
        public LogTextOption LogIterationText { get; set; }

        [DataMember(Order = 10)]
        public Action FirstChild { get; set; }

        /// <summary>
        /// Initialisation function, called once before iteration.
        /// </summary>
        public override void Initialise()
        {
            // Clearing the cached list forces a new scan on the next run, so files added or
            // removed between runs are picked up.
            _currentIteration = 0;
            _listOfFiles = null;
        }

        /// <summary>
        /// Whether iteration can continue, called each iteration.
        /// </summary>
        public bool CanContinue(IBuildSteppingContext context)
        {
            // Any unexpected exception, including one from setting a variable, is rethrown as a
            // SteppingException that carries only the original message.
            try
            {
                // Builds the list on first use. If the scan failed, the list holds whatever was
                // added before the error, possibly nothing, and the count check then ends the
                // iteration.
                GetArrayOfItems(context);
                if (_currentIteration >= _listOfFiles.Count)
                {
                    return false;
                }

                // With no variables selected, iteration continues without touching any build
                // variable.
                if (string.IsNullOrEmpty(FilePathVariable) && string.IsNullOrEmpty(FileNameVariable))
                {
                    return true;
                }

                var fileInformation = _listOfFiles[_currentIteration];

                if (!string.IsNullOrEmpty(FilePathVariable))
                {
                    try
                    {
                        // The setter returns a success flag and a set of messages. The messages
                        // are logged in either case, and a false flag stops the loop with an
                        // error.
                        var (result, messages) = context.SetBuildVariable(FilePathVariable, fileInformation.Path);
                        foreach (var message in messages)
                        {
                            context.SendLogMessage(message);
                        }

                        if (!result)
                        {
                            context.SendLogMessage(new Message(MessageStatusType.Error, "Could not set variable '" + FilePathVariable + "' to current file path '" + (fileInformation?.Path ?? string.Empty) + "'."));
                            return false;
                        }
                    }
                    catch (VariableNotFoundException ex)
                    {
                        // A missing variable is reported here and stops the iteration, rather than
                        // reaching the outer handler, which would throw.
                        context.SendLogMessage(new Message(MessageStatusType.Error, "Could not set variable '" + FilePathVariable + "' to current file path '" + (fileInformation?.Path ?? string.Empty) + "' as variable was not found. Details: " + ex.Message));
                        return false;
                    }
                }

                if (!string.IsNullOrEmpty(FileNameVariable))
                {
                    try
                    {
                        var (result, messages) = context.SetBuildVariable(FileNameVariable, fileInformation.Name);
                        foreach (var message in messages)
                        {
                            context.SendLogMessage(message);
                        }

                        if (!result)
                        {
                            context.SendLogMessage(new Message(MessageStatusType.Error, "Could not set variable '" + FileNameVariable + "' to current file name '" + (fileInformation?.Name ?? string.Empty) + "'."));
                            return false;
                        }
                    }
                    catch (VariableNotFoundException ex)
                    {
                        context.SendLogMessage(new Message(MessageStatusType.Error, "Could not set variable '" + FileNameVariable + "' to current file name '" + (fileInformation?.Name ?? string.Empty) + "' as variable was not found. Details: " + ex.Message));
                        return false;
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                throw new SteppingException("An unexpected error occurred while executing the For Each File action. Details: " + e.Message);
            }
        }

        /// <summary>
        /// Returns text to write to log for each iteration.
        /// </summary>
        public string GetIterationText(IBuildSteppingContext context)
        {
            try
            {
                // Nothing disables per-iteration log text without triggering a file scan.
                if (LogIterationText == LogTextOption.Nothing)
                {
                    return null;
                }

                GetArrayOfItems(context);
                // Past the end of the list there is no current file, so the method returns no
                // text.
                if (_currentIteration < _listOfFiles.Count)
                {
                    var fileInformation = _listOfFiles[_currentIteration];
                    if (fileInformation != null)
                    {
                        // FilePath gives the full path. Any other option, including Name, gives
                        // the bare file name.
                        return LogIterationText == LogTextOption.FilePath ? fileInformation.Path : fileInformation.Name;
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                // An error is turned into log text instead of being thrown to the caller.
                return "Error getting the current iteration value: " + ex.Message;
            }
        }

        /// <summary>
        /// Move to next position, called after each iteration has completed.
        /// </summary>
        public bool MoveNext(IBuildSteppingContext context)
        {
            try
            {
                // The cursor is incremented before the check. With three files, successive calls
                // return true, true and then false, leaving the cursor at 3.
                _currentIteration++;
                // Usually does nothing, because CanContinue has already built the list, but it
                // means MoveNext also works when it is called first.
                GetArrayOfItems(context);
                return _currentIteration < _listOfFiles.Count;
            }
            catch (Exception e)
            {
                throw new SteppingException("An unexpected error occurred while iterating the For Each File action. Details: " + e.Message);
            }
        }

        private void GetArrayOfItems(IBuildSteppingContext context)
        {
            try
            {
                if (_listOfFiles != null)
                {
                    return;
                }

                // The list is assigned before scanning, so even if matching throws, later callers
                // get a non-null list and the catch below only logs the error.
                _listOfFiles = new List<FileInformation>();
                var rootDirectory = context.AnchorPathToWorkspace(context.ExpandSafeString(RootDirectory, "Root Directory"));

                var fileMatcher = new FileMatcher(false, 1000);

                // A null root from expansion or anchoring becomes an empty string before it is
                // passed to the matcher.
                if (rootDirectory == null) rootDirectory = string.Empty;

                var expandedFilePatterns = context.ExpandSafeStrings(FilePatterns, "File Patterns");

                var matches = fileMatcher.GetMatches(expandedFilePatterns, rootPath: rootDirectory).ToList();

                foreach (var match in matches)
                {
                    // Blank matches are skipped and never produce an entry.
                    if (string.IsNullOrWhiteSpace(match))
                    {
                        continue;
                    }

                    // Each match is read through the AlphaFS FileInfo into a snapshot of its full
                    // path, name, creation time and last write time. Later changes on disk are not
                    // seen during this run.
                    var fileInfo = new Alphaleonis.Win32.Filesystem.FileInfo(match);
                    var fileInformation = new FileInformation(fileInfo.FullName, fileInfo.Name, fileInfo.CreationTime, fileInfo.LastWriteTime);
                    _listOfFiles.Add(fileInformation);
                }

                var naturalComparer = new NaturalComparer();
                // Created and Modified compare timestamps, while Name and Path use the one shared
                // NaturalComparer. Any other FileOrder value leaves the matcher's order unchanged.
                switch (FileOrder)
                {
                    case FileOrder.Created:
                        // List.Sort is not stable, so files with equal keys can come out in any
                        // order relative to each other.
                        _listOfFiles.Sort((FileInformation x, FileInformation y) =>
                        {
                            if (!DescendingFileOrder)
                            {
                                return x.Created.CompareTo(y.Created);
                            }
                            else
                            {
                                // Descending order swaps the arguments rather than negating the
                                // result.
                                return y.Created.CompareTo(x.Created);
                            }
                        });
                        break;
                    case FileOrder.Modified:
                        _listOfFiles.Sort((FileInformation x, FileInformation y) =>
                        {
                            if (!DescendingFileOrder)
                            {
                                return x.Modified.CompareTo(y.Modified);
                            }
                            else
                            {
                                return y.Modified.CompareTo(x.Modified);
                            }
                        });
                        break;
                    case FileOrder.Name:
                        _listOfFiles.Sort(
                            (FileInformation x, FileInformation y) =>
                            {
                                return DescendingFileOrder ? naturalComparer.Compare(y.Name, x.Name)
                                                           : naturalComparer.Compare(x.Name, y.Name);
                            });
                        break;
                    case FileOrder.Path:
                        _listOfFiles.Sort(
                            (FileInformation x, FileInformation y) =>
                           {
                               return DescendingFileOrder ? naturalComparer.Compare(y.Path, x.Path)
                                                          : naturalComparer.Compare(x.Path, y.Path);
                           }
                        );
                        break;
                }
            }
            catch (Exception e)
            {
                // A scan failure is logged and not rethrown. Iteration then runs over whatever
                // entries were added before the error.
                context.SendLogMessage(new Message(MessageStatusType.Error, "An error occurred while getting a list of items to iterate. " + e.Message));
            }
        }

        /// <summary>
        /// Snapshot of one matched file, taken at scan time. Its values cannot change after
        /// construction.
        /// </summary>
        private class FileInformation
        {
            public FileInformation(string filePath, string name, DateTime created, DateTime modified)
            {
                Path = filePath;
                Name = name;
                Created = created;
                Modified = modified;
            }

            public string Name { get; }

            public string Path { get; }

            public DateTime Created { get; }

            public DateTime Modified { get; }
        }

        /// <summary>
        /// Does the action control the execution of other actions?
        /// </summary>
        public bool ControlsExecution => false;

        /// <summary>
        /// Checks the configured text, not expanded values. Root Directory must be non-blank, and
        /// at least one pattern must be non-blank. Each non-blank field must then pass
        /// path-expression validation before the base checks run.
        /// </summary>
        public override bool Validate(IExpansionContext context)
        {
            if (string.IsNullOrWhiteSpace(RootDirectory))
            {
                throw new ValidationException("Root Directory is required");
            }

            if (FilePatterns == null || !FilePatterns.Any(f => !string.IsNullOrWhiteSpace(f)))
            {
                throw new ValidationException("File Names / Patterns is required");
            }

            ExpressionUtils.ValidateExpressionPathField(RootDirectory, "Root Directory", false, true);

            foreach (var filePattern in FilePatterns)
            {
                if (string.IsNullOrWhiteSpace(filePattern))
                {
                    continue;
                }

                ExpressionUtils.ValidateExpressionPathField(filePattern, "File Names / Patterns", true, false);
            }

            return base.Validate(context);
        }

        public void LogStartMessages(IBuildSteppingContext context)
        {
        }
    }
}
