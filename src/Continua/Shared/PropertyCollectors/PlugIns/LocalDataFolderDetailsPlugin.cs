/*
 * Reports the agent's local data folder, its repository-cache and workspace subfolders, and free
 * space on the drive holding it, under the namespace LocalDataFolder. The paths are worked out
 * once in the constructor from an application setting. GetPropertyValues reads disk space through
 * DriveInfo on each call and puts placeholders in when that fails. It runs on agents only, and
 * asking for a server collector id throws.
 */
using System;
using System.Collections.Generic;

using Alphaleonis.Win32;
using Alphaleonis.Win32.Filesystem;

using Continua.API.PlugIns;
using Continua.Common.Expressions;
using Continua.Shared.Configuration;
using Continua.Shared.Descriptors;

namespace Continua.Shared.PropertyCollectors.PlugIns
{
    [Serializable]
    [PlugIn("System", "Local Data Folder Details")]
    public class LocalDataFolderDetailsPlugin : NonEditablePropertyCollectorPlugin
    {
        public LocalDataFolderDetailsPlugin()
        {
            // Default data folder when the Continua.Builds.AgentWorkspacePath setting gives none:
            // an Agent subfolder of the application data path.
            var agentBP = Path.Combine(Constants.Constants.ApplicationDataPath, @"Agent");
            AgentLocalDataFolder = ConfigurationUtilities.GetAppSettingValueOrDefault<string>(@"Continua.Builds.AgentWorkspacePath", agentBP, false, false);
            // Both subfolders derive from the folder chosen above; e.g. a setting of D:\CI gives
            // D:\CI\Repos and D:\CI\Ws. Setting AgentLocalDataFolder later does not recompute
            // them.
            AgentRepositoryCacheBasePath = Path.Combine(AgentLocalDataFolder, @"Repos");
            AgentWorkspaceBasePath = Path.Combine(AgentLocalDataFolder, @"Ws");
        }
        public string AgentLocalDataFolder
        {
            get;
            set;
        }

        public string AgentRepositoryCacheBasePath
        {
            get;
            set;
        }

        public string AgentWorkspaceBasePath
        {
            get;
            set;
        }

        public override string Description
        {
            get { return @"Local Data Folder Details Property Collector"; }
        }

        public override IEnumerable<string> GetPropertyNames()
        {
            return new[] { "Drive", "Path", "WorkspacePath", "RepositoryCachePath", "AvailableDiskSpaceInBytes", "AvailableDiskSpaceInUnits", "AvailableDiskSpaceAsPercentage" };
        }

        /// <summary>
        /// Any exception while building DriveInfo or reading its disk space is turned into null, so
        /// GetPropertyValues can fill in placeholders instead of failing.
        /// </summary>
        private DiskSpaceInfo GetDiskSpaceInfo()
        {
            try
            {
                return new DriveInfo(AgentLocalDataFolder).DiskSpaceInfo;
            }
            catch
            {
                return null;
            }
        }

        public override IList<PropertyInfo> GetPropertyValues(string @namespace)
        {
            // The list order differs from GetPropertyNames; the three path properties come first
            // and never depend on disk access.
            var retVal = new List<PropertyInfo>
                         {
                             new PropertyInfo(@namespace, @"Path", AgentLocalDataFolder, ElementType.Text, true),
                             new PropertyInfo(@namespace, "WorkspacePath", AgentWorkspaceBasePath, ElementType.Text, true),
                             new PropertyInfo(@namespace, "RepositoryCachePath", AgentRepositoryCacheBasePath,
                                              ElementType.Text, true)

                         };
            // When diskSpace is null, Drive, units and percentage become Unknown, but the byte
            // count becomes 0 because it is a numeric property.
            var diskSpace = GetDiskSpaceInfo();
            retVal.Add(new PropertyInfo(@namespace, "Drive", diskSpace?.DriveName ?? "Unknown",
                                        ElementType.Text, true));
            retVal.Add(new PropertyInfo(@namespace, "AvailableDiskSpaceInBytes", (diskSpace?.FreeBytesAvailable ?? 0).ToString(),
                                        ElementType.Numeric, true));
            retVal.Add(new PropertyInfo(@namespace, "AvailableDiskSpaceInUnits", diskSpace?.AvailableFreeSpaceUnitSize ?? "Unknown",
                                        ElementType.Text, true));
            retVal.Add(new PropertyInfo(@namespace, "AvailableDiskSpaceAsPercentage", diskSpace?.AvailableFreeSpacePercent ?? "Unknown",
                                        ElementType.Text, true));
            return retVal;
        }

        public override IHierarchicalDescriptor GetDescriptor(string @namespace)
        {
            return new LocalDataFolderDetailsPluginDescriptor(@namespace, this);
        }

        public override string Namespace
        {
            get { return @"LocalDataFolder"; }
        }

        public override bool RunOnAgent
        {
            get { return true; }
        }

        public override bool RunOnServer
        {
            get { return false; }
        }

        public override Guid UniqueCollectorId(bool forAgent)
        {
            // Matches RunOnServer being false: a server id is refused with NotSupportedException
            // rather than returned.
            if (!forAgent)
            {
                throw new NotSupportedException($"The {Description} can only be used on agents.");
            }
            return new Guid("{14321355-7D73-4B69-ADB5-6FC37DAFDF63}");
        }
    }

    public class LocalDataFolderDetailsPluginDescriptor : PropertyCollectorDescriptor<LocalDataFolderDetailsPlugin>
    {
        public LocalDataFolderDetailsPluginDescriptor(string @namespace, LocalDataFolderDetailsPlugin plugin)
            : base(@namespace, plugin, (n, p) => new LocalDataFolderDetailsPluginDescriptor(n, p))
        {
        }
    }
}
