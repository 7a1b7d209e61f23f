/*
 * Builds root descriptor trees that name the objects (Build, Configuration, Project, Source,
 * Stage, Agent, Workspace) an expression can reach. Design-time methods register descriptors built
 * with no data, so editors can show the shape and help text. Runtime methods map entities to DTOs
 * through Mapping and wrap those DTOs in descriptors. Several runtime builders pass their DTOs on
 * to the DTO-based ForBuild overload. Agent descriptors are read from and stored in an
 * IAgentDescriptorCache: under a null key at design time and under "hostname:port" at runtime. A
 * cache hit is returned as-is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Core.Entities;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Descriptors;
using Continua.Modules.Builds.Repositories;
using Continua.Common.Descriptors;
using Continua.Modules.Builds.Agents;
using Continua.Modules.Builds.BuildUI.Cache;
using Continua.Modules.Builds.Metrics;
using Continua.Modules.Builds.PropertyCollectors.PlugIns;
using Continua.Modules.Builds.SharedResourceLocks;
using Continua.Properties;
using Continua.Shared;
using Continua.Shared.Descriptors;
using Continua.Shared.PropertyCollectors.DTO;
using Continua.Shared.PropertyCollectors.Descriptors;
using Continua.Shared.Utils;
using TextDescriptor = Continua.Shared.Descriptors.TextDescriptor;

namespace Continua.Modules.Builds.Querying
{
	/// <summary>
	/// Each method creates a new RootDescriptor and registers members under fixed string names.
	/// Those strings are the names callers use, so renaming one here changes what resolves.
	/// </summary>
	public static class RootDescriptorFactory
	{
		/// <summary>
		/// Parameterless StageDescriptor and BuildDescriptor give the schema for stage-gate
		/// expressions without any stage or build data behind them.
		/// </summary>
		public static DynamicDescriptor ForStageGate_DesignTime()
		{
			DynamicDescriptor descriptor = new RootDescriptor();
			descriptor.RegisterMember("Stage", new StageDescriptor());
			descriptor.RegisterMember("Build", new BuildDescriptor());

			return descriptor;
		}

		/// <summary>
		/// stage.Build is dereferenced for both the build and its metrics, so the stage must carry
		/// its Build. A null stage fails here with a NullReferenceException before anything is
		/// registered.
		/// </summary>
		public static DynamicDescriptor ForStageGate(Stage stage)
		{
			DynamicDescriptor descriptor = new RootDescriptor();
			descriptor.RegisterMember("Stage", new StageDescriptor(Mapping<Stage, StageDTO>.Map(stage)));
			descriptor.RegisterMember("Build", new BuildDescriptor(Mapping<Build, BuildDTO>.Map(stage.Build), Mapping<MetricTotal, MetricTotalDTO>.Map(stage.Build.Metrics)));

			return descriptor;
		}

		/// <summary>
		/// The Workspace description text matches the one in ForReport, so design-time help and
		/// runtime values describe the same member.
		/// </summary>
		public static DynamicDescriptor ForReport_DesignTime()
		{
			DynamicDescriptor descriptor = new RootDescriptor();
			BuildDescriptor buildDescriptor = new BuildDescriptor();
			ConfigurationDescriptor configurationDescriptor = new ConfigurationDescriptor();
			ProjectDescriptor projectDescriptor = new ProjectDescriptor();
			descriptor.RegisterMember("Workspace", new TextDescriptor(string.Empty) { Description = "The server workspace path for the current build" });

			descriptor.RegisterMember("Build", buildDescriptor);
			descriptor.RegisterMember("Configuration", configurationDescriptor);
			descriptor.RegisterMember("Project", projectDescriptor);

			return descriptor;
		}

		/// <summary>
		/// build.Configuration.Project is walked as a chain, so the build must have its
		/// Configuration and that configuration its Project loaded. The workspace path is wrapped
		/// as given, with no blank check, unlike the DTO-based ForBuild.
		/// </summary>
		public static DynamicDescriptor ForReport(Build build, string workspacePath)
		{
			DynamicDescriptor descriptor = new RootDescriptor();

			BuildDescriptor buildDescriptor = new BuildDescriptor(Mapping<Build, BuildDTO>.Map(build), Mapping<MetricTotal, MetricTotalDTO>.Map(build.Metrics));
			ConfigurationDescriptor configurationDescriptor = new ConfigurationDescriptor(Mapping<Configuration, ConfigurationDTO>.Map(build.Configuration));
			ProjectDescriptor projectDescriptor = new ProjectDescriptor(Mapping<Project, ProjectDTO>.Map(build.Configuration.Project));


			descriptor.RegisterMember("Build", buildDescriptor);
			descriptor.RegisterMember("Configuration", configurationDescriptor);
			descriptor.RegisterMember("Project", projectDescriptor);
			descriptor.RegisterMember("Workspace", new TextDescriptor(workspacePath) { Description = "The server workspace path for the current build" });

			return descriptor;
		}

		/// <summary>
		/// The root gets a server offset of 0 plus the host details. Only Configuration and Project
		/// are registered, so expressions built on this root have no Build or Source.
		/// </summary>
		public static DynamicDescriptor ForConfiguration(Configuration configuration, string hostUrl, string hostName)
		{
			var descriptor = new RootDescriptor(0, hostUrl, hostName);

			ConfigurationDescriptor configurationDescriptor = new ConfigurationDescriptor(Mapping<Configuration, ConfigurationDTO>.Map(configuration));
			ProjectDescriptor projectDescriptor = new ProjectDescriptor(Mapping<Project, ProjectDTO>.Map(configuration.Project));

			descriptor.RegisterMember("Configuration", configurationDescriptor);
			descriptor.RegisterMember("Project", projectDescriptor);

			return descriptor;
		}

		/// <summary>
		/// The configuration side comes from a cache item paired with the description text, not
		/// from a mapped Configuration entity. Only the project goes through Mapping.
		/// </summary>
		public static DynamicDescriptor ForBuildStartVariables(ConfigCacheItem configurationCacheItem,
			Project project, string description, string hostUrl, string hostName)
		{
			var descriptor = new RootDescriptor(0, hostUrl, hostName);

			var configurationDescriptor =
				new ConfigurationCacheDescriptor(configurationCacheItem, description);
			ProjectDescriptor projectDescriptor = new ProjectDescriptor(Mapping<Project, ProjectDTO>.Map(project));

			descriptor.RegisterMember("Configuration", configurationDescriptor);
			descriptor.RegisterMember("Project", projectDescriptor);

			return descriptor;
		}

		/// <summary>
		/// Empty host URL and name stand in for host details, since no server context exists at
		/// design time.
		/// </summary>
		public static DynamicDescriptor ForConfiguration_DesignTime()
		{
			var descriptor = new RootDescriptor(0, "", "");

			var configurationDescriptor = new ConfigurationCacheDescriptor();
			descriptor.RegisterMember("Configuration", configurationDescriptor);

			ProjectDescriptor projectDescriptor = new ProjectDescriptor();
			descriptor.RegisterMember("Project", projectDescriptor);

			return descriptor;
		}

		/// <summary>
		/// Forwards with null availableSharedResources, so the BuildDescriptor receives no
		/// shared-resource list.
		/// </summary>
		public static DynamicDescriptor ForBuild_DesignTime(IEnumerable<Repository> repositories, bool serverSide, bool includeWorkspace, IPropertyCollectorManager propertyCollectorManager, IAgentDescriptorCache agentDescriptorCache, IServerAgentManager serverAgentManager, bool hasAccesstoBuildLog = false)
		{
			return ForBuild_DesignTime(repositories, null, serverSide, includeWorkspace, propertyCollectorManager,
				agentDescriptorCache, serverAgentManager, hasAccesstoBuildLog);
		}

		/// <summary>
		/// includeWorkspace decides whether Workspace exists at all. serverSide changes the
		/// Workspace description and picks the configuration descriptor type. Only the agent side
		/// (serverSide false) also gets Agent and Stage members.
		/// </summary>
		public static DynamicDescriptor ForBuild_DesignTime(IEnumerable<Repository> repositories, List<string> availableSharedResources, bool serverSide, bool includeWorkspace, IPropertyCollectorManager propertyCollectorManager, IAgentDescriptorCache agentDescriptorCache, IServerAgentManager serverAgentManager, bool hasAccesstoBuildLog = false)
		{
			var descriptor = new RootDescriptor();

			if (includeWorkspace)
				descriptor.RegisterMember("Workspace", new TextDescriptor(string.Empty) { Description = "The " + (serverSide ? "server" : "agent") + " workspace path for the current build" });

			BuildDescriptor buildDescriptor = new BuildDescriptor(availableSharedResources, hasAccesstoBuildLog);
			descriptor.RegisterMember("Build", buildDescriptor);

			if (serverSide)
			{
				// Server-side design time uses the cache-based configuration descriptor, matching
				// ForBuildStartVariables and ForConfiguration_DesignTime.
				var configurationDescriptor = new ConfigurationCacheDescriptor();
				descriptor.RegisterMember("Configuration", configurationDescriptor);
			}
			else
			{
				ConfigurationDescriptor configurationDescriptor = new ConfigurationDescriptor();
				descriptor.RegisterMember("Configuration", configurationDescriptor);

				// The Agent member may come from the cache, so the same instance can be shared by
				// every design-time tree that asks for it.
				descriptor.RegisterMember("Agent", ForAgent_DesignTime(propertyCollectorManager, agentDescriptorCache, serverAgentManager));

				descriptor.RegisterMember("Stage", new StageDescriptor());
			}

			ProjectDescriptor projectDescriptor = new ProjectDescriptor();
			descriptor.RegisterMember("Project", projectDescriptor);

			// Select is deferred. The Mapping copy and plug-in calls run when the
			// SourcesDescriptor enumerates the sequence, not at this line, and they run again on
			// each enumeration.
			SourcesDescriptor sourcesDescriptor = new SourcesDescriptor(repositories.Select(r =>
			{
				BuildRepositoryDTO repoDTO = new BuildRepositoryDTO();
				Mapping<Repository, RepositoryDTO>.Map(r, repoDTO);
				// A repository without a plug-in keeps whatever RepositoryType and RepositoryUrl
				// Mapping left on the DTO.
				if (r.PlugIn != null)
				{
					repoDTO.RepositoryType = r.PlugIn.GetRepoTypeName();
					repoDTO.RepositoryUrl = r.PlugIn.GetRepoUrl();
				}
				return repoDTO;
			}));
			descriptor.RegisterMember("Source", sourcesDescriptor);

			return descriptor;
		}

		/// <summary>
		/// Returns the base Descriptor type. The root holds only Build and the repository sources,
		/// so version-format expressions cannot reach Configuration or Project.
		/// </summary>
		public static Descriptor ForVersionFormat_DesignTime(IEnumerable<Repository> repositories)
		{
			DynamicDescriptor descriptorOptions = new RootDescriptor();

			// The two booleans are passed positionally to a BuildDescriptor constructor.
			BuildDescriptor buildDescriptor = new BuildDescriptor(true, false);
			SourcesDescriptor sourcesDescriptor = new SourcesDescriptor(repositories.Select(r =>
			{
				BuildRepositoryDTO repoDTO = new BuildRepositoryDTO();
				Mapping<Repository, RepositoryDTO>.Map(r, repoDTO);
				if (r.PlugIn != null)
				{
					repoDTO.RepositoryType = r.PlugIn.GetRepoTypeName();
					repoDTO.RepositoryUrl = r.PlugIn.GetRepoUrl();
				}
				return repoDTO;
			}));

			descriptorOptions.RegisterMember("Build", buildDescriptor);
			// The same SourcesDescriptor instance is registered twice: as "Repository" with the
			// extra flag true, and as "Source" without it. Both names resolve to one object.
			descriptorOptions.RegisterMember("Repository", sourcesDescriptor, true);
			descriptorOptions.RegisterMember("Source", sourcesDescriptor);

			return descriptorOptions;
		}

		/// <summary>
		/// Reads the workspace location, copies metrics onto the build DTO, maps configuration,
		/// project and repositories, then hands everything to the DTO overload with a server offset
		/// of 0.
		/// </summary>
		public static DynamicDescriptor ForBuild(Build build, string hostUrl, string hostName, IList<LogMessageDTO> tailLogMessages = null, IList<LogMessageDTO> errorAndWarningLogMessages=null)
		{
			string workspacePath = build.Workspace.LocalLocation;

			BuildDTO buildDTO = Mapping<Build, BuildDTO>.Map(build);
			// Metrics are attached to the DTO itself here, whereas ForReport passes them to the
			// BuildDescriptor separately.
			buildDTO.Metrics = Mapping<MetricTotal, MetricTotalDTO>.Map(build.Metrics);

			bool messageTailReset = false;
			// Both lists are assigned as soon as either one is non-null. With a null tail list and
			// three error messages, TailLogMessages becomes null, overwriting anything Mapping
			// set, and the flag turns true.
			if (tailLogMessages != null || errorAndWarningLogMessages != null)
			{
				buildDTO.TailLogMessages = tailLogMessages;
				buildDTO.ErrorAndWarningLogMessages = errorAndWarningLogMessages;
				messageTailReset = true;
			}

			ConfigurationDTO configurationDTO = Mapping<Configuration, ConfigurationDTO>.Map(build.Configuration);
			ProjectDTO projectDTO = Mapping<Project, ProjectDTO>.Map(build.Configuration.Project);
			IList<BuildRepositoryDTO> buildRepositories = Mapping<BuildRepository, BuildRepositoryDTO>.Map(build.BuildRepositories);

			// messageTailReset lands in the overload's hasAccesstoBuildLog parameter. Supplying
			// log lists therefore changes how the BuildDescriptor is built.
			return ForBuild(buildDTO, configurationDTO, projectDTO, buildRepositories, 0, hostUrl, hostName, workspacePath, messageTailReset);
		}

		/// <summary>
		/// Central runtime builder. project.Slug is read unconditionally, so project must not be
		/// null. build is handed to BuildDescriptor before the null test below.
		/// </summary>
		public static DynamicDescriptor ForBuild(BuildDTO build, ConfigurationDTO config, ProjectDTO project,
			IEnumerable<BuildRepositoryDTO> repositories, long serverOffset, string hostUrl, string hostName,
			string workspacePath = null, bool hasAccesstoBuildLog = false)
		{
			DynamicDescriptor descriptor = new RootDescriptor(serverOffset, hostUrl, hostName);

			BuildDescriptor buildDescriptor = new BuildDescriptor(build, project.Slug, hostUrl, hasAccesstoBuildLog);
			ConfigurationDescriptor configurationDescriptor = new ConfigurationDescriptor(config);
			ProjectDescriptor projectDescriptor = new ProjectDescriptor(project);
			// With a null build, the sources descriptor is built without changesets. Otherwise the
			// build's changesets are attached to the repositories.
			SourcesDescriptor sourcesDescriptor = (build == null) ? new SourcesDescriptor(repositories) : new SourcesDescriptor(repositories, build.Changesets);

			descriptor.RegisterMember("Build", buildDescriptor);
			descriptor.RegisterMember("Configuration", configurationDescriptor);
			descriptor.RegisterMember("Project", projectDescriptor);
			descriptor.RegisterMember("Source", sourcesDescriptor);
			// "Repository" is the same object as "Source", registered with the flag set to true.
			descriptor.RegisterMember("Repository", sourcesDescriptor, true);

			// A null, empty or whitespace-only path leaves Workspace unregistered. An expression
			// referring to it then has nothing to resolve.
			if (!string.IsNullOrWhiteSpace(workspacePath))
				descriptor.RegisterMember("Workspace", new TextDescriptor(workspacePath) { Description = "The server workspace path for the current build" });

			return descriptor;
		}

		/// <summary>
		/// Builds the context for agent-side lock expressions. It has Agent, Build, Configuration
		/// and sources, but no Project or Workspace member. The project DTO is mapped only to
		/// supply its slug to the BuildDescriptor.
		/// </summary>
		public static DynamicDescriptor ForAgentSharedResourceLocks(Build build, string serverHostUrl, string serverHostName, string agentHostname, int agentPort, IEnumerable<PropertyDTO> agentPropertyDTOs, IAgentDescriptorCache agentDescriptorCache)
		{
			#region BuildDTO

			BuildDTO buildDTO = Mapping<Build, BuildDTO>.Map(build);
			buildDTO.Metrics = Mapping<MetricTotal, MetricTotalDTO>.Map(build.Metrics);
			IList<BuildRepositoryDTO> buildRepositories = Mapping<BuildRepository, BuildRepositoryDTO>.Map(build.BuildRepositories);

			DynamicDescriptor descriptor = new RootDescriptor(0, serverHostUrl, serverHostName);

			ConfigurationDTO configurationDTO = Mapping<Configuration, ConfigurationDTO>.Map(build.Configuration);
			ProjectDTO projectDTO = Mapping<Project, ProjectDTO>.Map(build.Configuration.Project);

			BuildDescriptor buildDescriptor = new BuildDescriptor(buildDTO, projectDTO.Slug, serverHostUrl);
			SourcesDescriptor sourcesDescriptor = new SourcesDescriptor(buildRepositories, buildDTO.Changesets);
			ConfigurationDescriptor configurationDescriptor = new ConfigurationDescriptor(configurationDTO);
			// The agent descriptor is looked up in the cache by host and port. On a hit,
			// agentPropertyDTOs is not read.
			var agentRuntimeDescriptor = ForAgent_Runtime(agentHostname, agentPort, agentPropertyDTOs, agentDescriptorCache);

			descriptor.RegisterMember("Agent", agentRuntimeDescriptor);
			descriptor.RegisterMember("Build", buildDescriptor);
			descriptor.RegisterMember("Configuration", configurationDescriptor);
			descriptor.RegisterMember("Source", sourcesDescriptor);
			descriptor.RegisterMember("Repository", sourcesDescriptor, true);

			#endregion

			return descriptor;
		}

		/// <summary>
		/// Same data gathering as the entity-based ForBuild, minus log messages. The workspace path
		/// is passed on and the log-access flag is fixed at false.
		/// </summary>
		public static DynamicDescriptor ForServerSharedResourceLocks(Build build, string hostUrl, string hostName)
		{
			#region BuildDTO

			string workspacePath = build.Workspace.LocalLocation;

			BuildDTO buildDTO = Mapping<Build, BuildDTO>.Map(build);
			buildDTO.Metrics = Mapping<MetricTotal, MetricTotalDTO>.Map(build.Metrics);

			ConfigurationDTO configurationDTO = Mapping<Configuration, ConfigurationDTO>.Map(build.Configuration);
			ProjectDTO projectDTO = Mapping<Project, ProjectDTO>.Map(build.Configuration.Project);
			IList<BuildRepositoryDTO> buildRepositories = Mapping<BuildRepository, BuildRepositoryDTO>.Map(build.BuildRepositories);

			return ForBuild(buildDTO, configurationDTO, projectDTO, buildRepositories, 0, hostUrl, hostName, workspacePath, false);

			#endregion
		}

		/// <summary>
		/// Like the agent lock context, except the build DTO is completed with the locks the build
		/// already holds before the descriptor is built.
		/// </summary>
		public static DynamicDescriptor ForAgentRequirements(Build build, string serverHostUrl, string serverHostName, string agentHostname, int agentPort, IEnumerable<PropertyDTO> agentPropertyDTOs, IAgentDescriptorCache agentDescriptorCache, ISharedResourceLockManager sharedResourceLockManager)
		{
			#region BuildDTO

			BuildDTO buildDTO = Mapping<Build, BuildDTO>.Map(build);

			// The lock manager is queried by build Id only when Mapping left the lock list null. A
			// mapped list, even an empty one, is kept as it is.
			if (buildDTO.AcquiredSharedResourceLabelLocks == null)
			{
				var acquiredLocks = sharedResourceLockManager.GetAcquiredShareResourceLocks(buildDTO.Id);
				buildDTO.AcquiredSharedResourceLabelLocks = acquiredLocks;
			}

			buildDTO.Metrics = Mapping<MetricTotal, MetricTotalDTO>.Map(build.Metrics);
			IList<BuildRepositoryDTO> buildRepositories = Mapping<BuildRepository, BuildRepositoryDTO>.Map(build.BuildRepositories);

			DynamicDescriptor descriptor = new RootDescriptor(0, serverHostUrl, serverHostName);

			ConfigurationDTO configurationDTO = Mapping<Configuration, ConfigurationDTO>.Map(build.Configuration);
			ProjectDTO projectDTO = Mapping<Project, ProjectDTO>.Map(build.Configuration.Project);

			BuildDescriptor buildDescriptor = new BuildDescriptor(buildDTO, projectDTO.Slug, serverHostUrl);
			ConfigurationDescriptor configurationDescriptor = new ConfigurationDescriptor(configurationDTO);
			SourcesDescriptor sourcesDescriptor = new SourcesDescriptor(buildRepositories, buildDTO.Changesets);
			var agentRuntimeDescriptor = ForAgent_Runtime(agentHostname, agentPort, agentPropertyDTOs, agentDescriptorCache);

			descriptor.RegisterMember("Agent", agentRuntimeDescriptor);
			descriptor.RegisterMember("Build", buildDescriptor);
			descriptor.RegisterMember("Configuration", configurationDescriptor);
			descriptor.RegisterMember("Source", sourcesDescriptor);
			descriptor.RegisterMember("Repository", sourcesDescriptor, true);

			#endregion

			return descriptor;
		}

		/// <summary>
		/// Design-time counterpart of ForAgentRequirements. It registers Build with the available
		/// shared resources, plus Configuration, Agent and Source, but no Project, Stage or
		/// Workspace.
		/// </summary>
		public static DynamicDescriptor ForAgentRequirements_DesignTime(IEnumerable<Repository> repositories, IPropertyCollectorManager propertyCollectorManager, IAgentDescriptorCache agentDescriptorCache, IServerAgentManager serverAgentManager, List<string> availableSharedResources)
		{
			DynamicDescriptor descriptor = new RootDescriptor();

			BuildDescriptor buildDescriptor = new BuildDescriptor(availableSharedResources);
			descriptor.RegisterMember("Build", buildDescriptor);

			ConfigurationDescriptor configurationDescriptor = new ConfigurationDescriptor();
			descriptor.RegisterMember("Configuration", configurationDescriptor);

			descriptor.RegisterMember("Agent", ForAgent_DesignTime(propertyCollectorManager, agentDescriptorCache, serverAgentManager));

			SourcesDescriptor sourcesDescriptor = new SourcesDescriptor(repositories.Select(r =>
			{
				BuildRepositoryDTO repoDTO = new BuildRepositoryDTO();
				Mapping<Repository, RepositoryDTO>.Map(r, repoDTO);
				if (r.PlugIn != null)
				{
					repoDTO.RepositoryType = r.PlugIn.GetRepoTypeName();
					repoDTO.RepositoryUrl = r.PlugIn.GetRepoUrl();
				}
				return repoDTO;
			}));
			descriptor.RegisterMember("Source", sourcesDescriptor);

			return descriptor;
		}
		/// <summary>
		/// Design-time agents share one cache entry under a null key. The `as AgentDescriptor` cast
		/// turns any cached object of another type into a miss, and the descriptor is rebuilt.
		/// </summary>
		public static IDescriptor ForAgent_DesignTime(IPropertyCollectorManager propertyCollectorManager, IAgentDescriptorCache agentDescriptorCache, IServerAgentManager serverAgentManager)
		{
			IDescriptor cachedResult = agentDescriptorCache.Get(null) as AgentDescriptor;

			if (cachedResult != null)
			{
				return cachedResult;
			}

			AgentDescriptor agentDescriptor = new AgentDescriptor();

			// At design time the three environment-variable functions only declare their name,
			// return type and one string parameter. Their bodies return an empty string.
			agentDescriptor.RegisterMember("GetUserEnvironmentVariable",
				new FunctionDescriptor(agentDescriptor, new TextDescriptor(), (parent, parameters) => string.Empty,
					new[] { new ParameterDefinition("variableName", typeof(string), true) }));

			agentDescriptor.RegisterMember("GetMachineEnvironmentVariable",
				new FunctionDescriptor(agentDescriptor, new TextDescriptor(), (parent, parameters) => string.Empty,
					new[] { new ParameterDefinition("variableName", typeof(string), true) }));

			agentDescriptor.RegisterMember("GetProcessEnvironmentVariable",
				new FunctionDescriptor(agentDescriptor, new TextDescriptor(), (parent, parameters) => string.Empty,
					new[] { new ParameterDefinition("variableName", typeof(string), true) }));

			// The true argument is passed to GetPropertyCollectors. The agent namespaces are
			// fetched once, before the loop, and reused for every combinable plug-in.
			var propertyCollectors = propertyCollectorManager.GetPropertyCollectors(true);

			IList<string> propertyNamespaces = serverAgentManager.GetAgentPropertyNamespaces();

			// Collectors are visited in namespace order, which fixes the order in which their
			// properties are added to the agent hierarchy.
			foreach (var pcPluginInfo in propertyCollectors.OrderBy(x => x.Namespace))
			{
				// Multiple-version collectors contribute flat property DTOs, each added as a
				// PropertyDescriptor. Other collectors contribute a ready-made hierarchical
				// descriptor.
				if (pcPluginInfo.PlugIn is IMultipleVersionPropertyCollectorPlugIn plugIn)
				{
					var propertyDtos = plugIn.GetVersionProperties().ToList();

					var propertyCollectorPlugIn = pcPluginInfo.PlugIn;
					if (propertyCollectorPlugIn is ICombinablePropertyCollectorPlugIn combinablePropertyCollectorPlugIn)
					{
						// Example: with BaseNamespace "Tool" and agent namespaces "tool.A",
						// "Tool.B" and "Toolbox.C", the case-insensitive "Tool." prefix keeps
						// "tool.A" and "Tool.B". The trailing dot excludes "Toolbox.C".
						var propertyNamespaceList = propertyNamespaces
							.Where(x => x.StartsWith(combinablePropertyCollectorPlugIn.BaseNamespace + ".",
								System.StringComparison.OrdinalIgnoreCase)).ToList();
						var hashSet = propertyDtos.Select(p => p.Namespace).Distinct().ToHashSet();
						List<string> missingNamespaces = new List<string>();
						foreach (var ns in propertyNamespaceList)
						{
							// The hash set skips namespaces the plug-in already reports. The list
							// check drops repeats in the agent list. For example, reported
							// {"Tool.A"} and agent list ["Tool.A", "Tool.B", "Tool.B"] give
							// missing ["Tool.B"].
							if (!hashSet.Contains(ns) && !missingNamespaces.Contains(ns))
							{
								missingNamespaces.Add(ns);
							}
						}
						if (missingNamespaces.Count > 0)
						{
							// Namespaces that agents report but the plug-in does not declare are
							// turned into properties with an empty version string. They then
							// appear in the design-time tree too.
							var declaredProperties = pcPluginInfo.PlugIn.VersionsToProperties(string.Empty, missingNamespaces);
							propertyDtos.AddRange(declaredProperties);
						}
					}

					foreach (PropertyDTO propertyDTO in propertyDtos)
					{
						PropertyDescriptor propertyDescriptor = new PropertyDescriptor(propertyDTO);
						DynamicDescriptor.AddInHierarchy(agentDescriptor, propertyDescriptor);
					}
				}
				else
				{
					// A collector whose descriptor is null adds nothing to the agent.
					IHierarchicalDescriptor pcDescriptor = pcPluginInfo.GetDescriptor();
					if (pcDescriptor != null)
					{
						//no need to call the plugin since this is design time
						DynamicDescriptor.AddInHierarchy(agentDescriptor, pcDescriptor);
					}
				}
			}

			// Stored under the null key, so later design-time calls return this instance for as
			// long as the cache gives it back.
			agentDescriptorCache.Store(agentDescriptor, null);

			return agentDescriptor;
		}

		/// <summary>
		/// The key joins hostname and port, for example "build01" and 9000 give "build01:9000". A
		/// cached descriptor is returned without reading properties, so newer property values only
		/// appear after the cache entry is replaced.
		/// </summary>
		public static IDescriptor ForAgent_Runtime(string hostname, int port, IEnumerable<PropertyDTO> properties, IAgentDescriptorCache agentDescriptorCache)
		{
			string key = $"{hostname}:{port}";
			IDescriptor cachedResult = agentDescriptorCache.Get(key) as AgentDescriptor;

			if (cachedResult != null)
			{
				return cachedResult;
			}

			AgentDescriptor agentDescriptor = new AgentDescriptor(hostname, port);

			// At runtime the functions call Environment.GetEnvironmentVariable with parameters[0]
			// as the name and the User or Machine target. They read the environment of the process
			// that invokes the function.
			agentDescriptor.RegisterMember("GetUserEnvironmentVariable",
				new FunctionDescriptor(agentDescriptor, new TextDescriptor(), (parent, parameters) => Environment.GetEnvironmentVariable(parameters[0], EnvironmentVariableTarget.User), new[] { new ParameterDefinition("variableName", typeof(string), true) }, "Gets the value of the user environment variable with the specified name"));

			agentDescriptor.RegisterMember("GetMachineEnvironmentVariable",
				new FunctionDescriptor(agentDescriptor, new TextDescriptor(), (parent, parameters) => Environment.GetEnvironmentVariable(parameters[0], EnvironmentVariableTarget.Machine), new[] { new ParameterDefinition("variableName", typeof(string), true) }, "Gets the value of the machine environment variable with the specified name"));

			// The process variant goes through
			// EnvironmentVariableUtilities.GetLatestEnvironmentVariableValue rather than
			// Environment directly.
			agentDescriptor.RegisterMember("GetProcessEnvironmentVariable",
				new FunctionDescriptor(agentDescriptor, new TextDescriptor(), (parent, parameters) => EnvironmentVariableUtilities.GetLatestEnvironmentVariableValue(parameters[0]), new[] { new ParameterDefinition("variableName", typeof(string), true) }, "Gets the value of the process environment variable with the specified name"));

			foreach (PropertyDTO propertyDTO in properties)
			{
				PropertyDescriptor propertyDescriptor = new PropertyDescriptor(propertyDTO);
				// Unlike the design-time path, AddInHierarchy is called here with an explicit
				// false third argument.
				DynamicDescriptor.AddInHierarchy(agentDescriptor, propertyDescriptor, false);
			}

			// Stored under the host:port key, so each agent endpoint gets its own cached
			// descriptor.
			agentDescriptorCache.Store(agentDescriptor, key);

			return agentDescriptor;
		}
	}
}
