/*
 * Walks the directories matched by patterns under a root directory and can copy each directory's
 * full path and name into build variables. GetArrayOfItems builds the list on first use by
 * CanContinue, GetIterationText or MoveNext. It expands the settings, matches directories,
 * captures each one's details and sorts them, then keeps the list until Initialise clears it.
 * _currentIteration indexes that list, and MoveNext advances it. Validate rejects a blank root or
 * blank patterns before deferring to the base validation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Alphaleonis.Win32.Filesystem;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Exceptions;
using Continua.Shared.Utils;
using Continua.Shared.Variables;
using Continua.Stepping.Common;
using Continua.Stepping.Variables;
using Action = Continua.Stepping.Common.Action;

namespace Continua.Stepping.Actions
{
    [DataContract]
    [PlugIn("Flow Control", "For Each Directory", Order = 2, DefaultInstanceName = "For Each Directory ['${RootDirectory}', '${DirectoryPatterns}']", HelpUrlKey = "ForEachDirectoryActionHelp", HelpUrlResource = "Continua.Stepping.ActionResources", Keywords = "foreach,iterate")]
    [PlugInGroupOrder("Options", 1)]
    public class ForEachDirectoryAction : Action, IIterable<IBuildSteppingContext>, IConditional<IBuildSteppingContext>, IConditionalMarker, IParent
    {
        /// <summary>
        /// Expanded and anchored to the workspace. Each match is combined with it to form a full
        /// path.
        /// </summary>
        [DataMember]
        [PlugInProperty("Directories", "Root Directory", Type = PlugInPropertyType.Text, IsRequired = true, Expandable = true, Description = "Directory containing directories to iterate over.", PlaceHolderText = "$Source.MyRepository$\\src")]
        public string RootDirectory { get; set; }

        /// <summary>
        /// Expanded as a list and passed to the matcher together. Validate requires at least one
        /// non-blank entry.
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings", "Directory Patterns", Type = PlugInPropertyType.Memo, Order = 1, Expandable = true, Patternable = true, Size = 8, IsRequired = true, PlaceHolderText = "**", Description = "Enter a list of paths or patterns matching directories to iterate over.<br /><b>Note:</b> Ensure that the number of matching directories is limited to the minimum you require. Too many iterations can affect build log performance.")]
        public string[] DirectoryPatterns { get; set; }

        /// <summary>
        /// Passed to FileMatcher.GetDirectoryMatches as its filter flag.
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings", "Exclude empty directories", Type = PlugInPropertyType.Boolean, Group = "Options", Order = 1)]
        public bool ExcludeEmptyDirectories { get; set; }

        /// <summary>
        /// Receives DirectoryInfo.FullName, not the matched relative path.
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings", "Directory Path Variable", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(VariableNameValueOptionsGetter), ValueOptionsGetterBlankSelectionText = "(Ignore directory path)", Order = 2, Group = "Options", UseSmallInputBox = true, Description = "Select the name of the build variable to set with the path of the current directory. Expression variables which cannot be modified are not listed.")]
        public string DirectoryPathVariable { get; set; }

        /// <summary>
        /// Receives DirectoryInfo.Name, which is the last path segment.
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings", "Directory Name Variable", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(VariableNameValueOptionsGetter), ValueOptionsGetterBlankSelectionText = "(Ignore directory name)", Group = "Options", Order = 3, UseSmallInputBox = true, Description = "Select the name of the build variable to set with the name of the current directory. Expression variables which cannot be modified are not listed.")]
        public string DirectoryNameVariable { get; set; }

        /// <summary>
        /// A value outside the four handled cases leaves the list in matcher order.
        /// </summary>
        [DataMember]
        [PlugInProperty("Options", "Order By", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Group = "Options", Order = 4, Default = "Path")]
        public DirectoryOrder DirectoryOrder { get; set; }

        /// <summary>
        /// Each comparer swaps its arguments when this is set, which reverses the order.
        /// </summary>
        [DataMember]
        [PlugInProperty("Options", "Descending order", Type = PlugInPropertyType.Boolean, Group = "Options", Order = 5)]
        public bool DescendingDirectoryOrder { get; set; }

        /// <summary>
        /// Nothing returns null, DirectoryPath returns the full path, and any other value returns
        /// the name.
        /// </summary>
        [DataMember]
        [PlugInProperty("Options", "Log Iteration Text", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Group = "Options", UseSmallInputBox = true, Description = "Select text to write to the build log for each iteration.", Order = 6, Default = "DirectoryPath")]
        public DirectoryLogTextOption LogIterationText { get; set; }

        [DataMember(Order = 10)]
        public Action FirstChild { get; set; }

        /// <summary>
        /// Null until built. After a failed build it stays an empty list, which the cache check
        /// then treats as built.
        /// </summary>
        private List<DirectoryInformation> _listOfDirectories;
        private int _currentIteration;

        public ForEachDirectoryAction()
        {
        }

        /// <summary>
        /// Clearing the list forces the next access to match directories again.
        /// </summary>
        public override void Initialise()
        {
            _currentIteration = 0;
            _listOfDirectories = null;
        }

        /// <summary>
        /// Sets the path variable first, then the name variable. The first failure ends the loop,
        /// so a path set that succeeded keeps its new value even if the name set then fails. A
        /// missing variable is handled per variable, and any other error is rethrown as a
        /// SteppingException.
        /// </summary>
        public bool CanContinue(IBuildSteppingContext context)
        {
            // Declared outside the try so the nested catch blocks can include it in their
            // messages.
            DirectoryInformation directoryInfo = null;
            try
            {
                GetArrayOfItems(context);
                if (_currentIteration >= _listOfDirectories.Count)
                    return false;

                // With neither variable chosen, the loop runs without setting anything.
                if (string.IsNullOrEmpty(DirectoryPathVariable) && string.IsNullOrEmpty(DirectoryNameVariable))
                    return true;

                directoryInfo = _listOfDirectories[_currentIteration];

                if (!string.IsNullOrEmpty(DirectoryPathVariable))
                {
                    try
                    {
                        var setResult = context.SetBuildVariable(DirectoryPathVariable, directoryInfo.Path);
                        foreach (Message message in setResult.messages)
                            context.SendLogMessage(message);
                        if (!setResult.success)
                        {
                            context.SendLogMessage(new Message(MessageStatusType.Error, "Could not set variable '" + DirectoryPathVariable + "' to current directory path '" + (directoryInfo?.Path ?? string.Empty) + "'."));
                            return false;
                        }
                    }
                    catch (VariableNotFoundException e)
                    {
                        context.SendLogMessage(new Message(MessageStatusType.Error, "Could not set variable '" + DirectoryPathVariable + "' to current directory path '" + (directoryInfo?.Path ?? string.Empty) + "' as variable was not found. Details: " + e.Message));
                        return false;
                    }
                }

                if (!string.IsNullOrEmpty(DirectoryNameVariable))
                {
                    try
                    {
                        var setResult = context.SetBuildVariable(DirectoryNameVariable, directoryInfo.Name);
                        foreach (Message message in setResult.messages)
                            context.SendLogMessage(message);
                        if (!setResult.success)
                        {
                            context.SendLogMessage(new Message(MessageStatusType.Error, "Could not set variable '" + DirectoryNameVariable + "' to current directory name '" + (directoryInfo?.Name ?? string.Empty) + "'."));
                            return false;
                        }
                    }
                    catch (VariableNotFoundException e)
                    {
                        context.SendLogMessage(new Message(MessageStatusType.Error, "Could not set variable '" + DirectoryNameVariable + "' to current directory name '" + (directoryInfo?.Name ?? string.Empty) + "' as variable was not found. Details: " + e.Message));
                        return false;
                    }
                }

                return true;

            }
            catch (Exception e)
            {
                // The new exception carries only the message text of the caught one.
                throw new SteppingException("An unexpected error occurred while executing the For Each Directory action. Details: " + e.Message);
            }
        }

        /// <summary>
        /// Returns null when logging is off, when the index is past the end, or when the entry is
        /// null. Errors become returned text instead of being thrown.
        /// </summary>
        public string GetIterationText(IBuildSteppingContext context)
        {
            try
            {
                if (LogIterationText == DirectoryLogTextOption.Nothing)
                    return null;

                GetArrayOfItems(context);
                if (_currentIteration < _listOfDirectories.Count)
                {
                    DirectoryInformation directoryInfo = _listOfDirectories[_currentIteration];
                    if (directoryInfo != null)
                        return LogIterationText == DirectoryLogTextOption.DirectoryPath ? directoryInfo.Path : directoryInfo.Name;
                }

                return null;

            }
            catch (Exception e)
            {
                return "Error getting the current iteration value: " + e.Message;
            }
        }

        /// <summary>
        /// The index advances before the check. With 2 directories the calls return true, then
        /// false, leaving the index at 2.
        /// </summary>
        public bool MoveNext(IBuildSteppingContext context)
        {
            try
            {
                _currentIteration++;
                GetArrayOfItems(context);
                if (_currentIteration < _listOfDirectories.Count)
                    return true;

            }
            catch (Exception e)
            {
                throw new SteppingException("An unexpected error occurred while iterating the For Each Directory action. Details: " + e.Message);
            }

            return false;
        }

        /// <summary>
        /// Runs once per Initialise. Errors are logged, not thrown.
        /// </summary>
        private void GetArrayOfItems(IBuildSteppingContext context)
        {
            try
            {
                if (_listOfDirectories != null)
                    return;

                // Assigned before any work, so an exception leaves an empty list cached. No retry
                // happens until Initialise.
                _listOfDirectories = new List<DirectoryInformation>();

                // A null anchored result becomes an empty root, which is also the first argument
                // to the path combine below.
                var rootDirectory = context.AnchorPathToWorkspace(context.ExpandSafeString(RootDirectory, "Root Directory")) ?? string.Empty;

                var directoryNamePatterns = context.ExpandSafeStrings(DirectoryPatterns, "Directory Patterns");

                var directories = FileMatcher.GetDirectoryMatches(rootDirectory, directoryNamePatterns, ExcludeEmptyDirectories).ToList();
                foreach (string directoryPath in directories)
                {
                    // Blank matches are dropped so they never become entries.
                    if (string.IsNullOrWhiteSpace(directoryPath))
                        continue;

                    // Creation and last-write times are read once here. Sorting and logging use
                    // these captured values.
                    var dir = new DirectoryInfo(PathUtilities.Combine(rootDirectory, directoryPath));
                    var dirInfo = new DirectoryInformation(dir.FullName, dir.Name, dir.CreationTime, dir.LastWriteTime);
                    _listOfDirectories.Add(dirInfo);
                }

                // One comparer instance is shared by the Name and Path sorts.
                var naturalComparer = new NaturalComparer();
                switch (DirectoryOrder)
                {
                    case DirectoryOrder.Created:
                        // List.Sort is not stable, so directories with equal timestamps may come
                        // out in any order.
                        _listOfDirectories.Sort((x, y) => { if (!DescendingDirectoryOrder) return x.Created.CompareTo(y.Created); return y.Created.CompareTo(x.Created); });
                        break;
                    case DirectoryOrder.Modified:
                        _listOfDirectories.Sort((x, y) => { if (!DescendingDirectoryOrder) return x.Modified.CompareTo(y.Modified); return y.Modified.CompareTo(x.Modified); });
                        break;
                    case DirectoryOrder.Name:
                        _listOfDirectories.Sort((x, y) => { if (!DescendingDirectoryOrder) return naturalComparer.Compare(x.Name, y.Name); return naturalComparer.Compare(y.Name, x.Name); });
                        break;
                    case DirectoryOrder.Path:
                        _listOfDirectories.Sort((x, y) => { if (!DescendingDirectoryOrder) return naturalComparer.Compare(x.Path, y.Path); return naturalComparer.Compare(y.Path, x.Path); });
                        break;
                }
            }
            catch (Exception e)
            {
                context.SendLogMessage(new Message(MessageStatusType.Error, "An error occurred while getting a list of items to iterate. " + e.Message));
            }
        }

        public bool ControlsExecution => false;

        /// <summary>
        /// Patterns of only "" and " " fail the second check. Each non-blank pattern is then
        /// checked as an expression path before the base validation runs.
        /// </summary>
        public override bool Validate(IExpansionContext context)
        {
            if (string.IsNullOrWhiteSpace(RootDirectory))
                throw new ValidationException("Root Directory is required");

            if (DirectoryPatterns == null || !DirectoryPatterns.Any(f => !string.IsNullOrWhiteSpace(f)))
                throw new ValidationException("Directory Names / Patterns is required");

            ExpressionUtils.ValidateExpressionPathField(RootDirectory, "Root Directory", false, true);

            foreach (var directoryPattern in DirectoryPatterns)
            {
                if (!string.IsNullOrWhiteSpace(directoryPattern))
                    ExpressionUtils.ValidateExpressionPathField(directoryPattern, "Directory Names / Patterns", true, false);
            }

            return base.Validate(context);
        }

        public void LogStartMessages(IBuildSteppingContext context) { }

        /// <summary>
        /// An immutable snapshot of one matched directory, taken when the list is built.
        /// </summary>
        private class DirectoryInformation
        {
            public DirectoryInformation(string path, string name, DateTime created, DateTime modified)
            {
                Path = path;
                Name = name;
                Created = created;
                Modified = modified;
            }

            public string Name { get; }

            public string Path { get; }

            public DateTime Created { get; }

            public DateTime Modified { get; }
        }
    }
}
