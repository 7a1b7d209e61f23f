/*
 * Builds the descriptor trees used for expression lookup on the agent. ForAgent_Runtime returns
 * the cached descriptor for a host and port, or builds one with three environment-variable
 * functions plus the agent's properties and caches it. ForBuild builds a new root on every call,
 * with stage, build, configuration, project, source and workspace members, from the DTOs passed
 * in.
 */
using Continua.Common.Descriptors;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Descriptors;
using Continua.Shared.Descriptors;
using System;
using System.Collections.Generic;
using Continua.Shared.PropertyCollectors.Descriptors;
using Continua.Shared.PropertyCollectors.DTO;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.Agent
{
    internal static class AgentRootDescriptorFactory
    {
        public static IDescriptor ForAgent_Runtime(string hostname, int port, IEnumerable<PropertyDTO> properties, IAgentDescriptorCache agentDescriptorCache)
        {
            // For example, host "buildhost" and port 8101 give the key "buildhost:8101".
            var existingCachedOrNewDescriptorKey = $"{hostname}:{port}";

            // On a cache hit, the stored descriptor is returned as is, so properties passed on
            // later calls for the same key are not applied. A cached entry that is not an
            // AgentDescriptor fails the pattern match and is rebuilt.
            if (agentDescriptorCache.Get(existingCachedOrNewDescriptorKey) is AgentDescriptor agentDescriptor) 
            {
                return agentDescriptor;
            }

            var agentRoot = new AgentDescriptor(hostname, port);
            
            // One parameter list holding a single string parameter, shared by all three functions
            // below.
            var environmentVariableParameters = new[]
            {
                new ParameterDefinition("variableName", typeof(string), true),
            };

            // The user and machine functions read straight from those environment targets. The
            // process function instead goes through
            // EnvironmentVariableUtilities.GetLatestEnvironmentVariableValue.
            agentRoot.RegisterMember(
                "GetUserEnvironmentVariable",
                new FunctionDescriptor(
                    agentRoot,
                    new TextDescriptor(),
                    (parent, parameters) => Environment.GetEnvironmentVariable(parameters[0], EnvironmentVariableTarget.User),
                    environmentVariableParameters,
                    "Gets the value of the user environment variable with the specified name"
                ),
                false
            );

            agentRoot.RegisterMember(
                "GetMachineEnvironmentVariable",
                new FunctionDescriptor(
                    agentRoot,
                    new TextDescriptor(),
                    (parent, parameters) => Environment.GetEnvironmentVariable(parameters[0], EnvironmentVariableTarget.Machine),
                    environmentVariableParameters,
                    "Gets the value of the machine environment variable with the specified name"
                ),
                false
            );

            agentRoot.RegisterMember(
                "GetProcessEnvironmentVariable",
                new FunctionDescriptor(
                    agentRoot,
                    new TextDescriptor(),
                    (parent, parameters) => EnvironmentVariableUtilities.GetLatestEnvironmentVariableValue(parameters[0]),
                    environmentVariableParameters,
                    "Gets the value of the process environment variable with the specified name"
                ),
                false
            );
            
            // Each collected property is placed in the hierarchy under the agent root through
            // DynamicDescriptor.AddInHierarchy.
            foreach (var property in properties)
            {
                var propertyDescriptor = new PropertyDescriptor(property);
                DynamicDescriptor.AddInHierarchy(agentRoot, propertyDescriptor);
            }

            // Stored only after all members are added, so later cache hits get the complete
            // descriptor.
            agentDescriptorCache.Store(agentRoot, existingCachedOrNewDescriptorKey);
            
            return agentRoot;
        }

        public static DynamicDescriptor ForBuild(StageDTO stage, BuildDTO build, ConfigurationDTO config, Continua.Common.Services.DataTransferObjects.ProjectDTO project,
            IEnumerable<BuildRepositoryDTO> repositories, long serverOffset, string workspacePath, string hostUrl = "", string hostName = "")
        {
            // Marked agentSide, and given the server time offset and host details passed in by the
            // caller.
            var root = new Shared.Descriptors.RootDescriptor(serverOffset, hostUrl, hostName, agentSide: true);
            var stageDescriptor = new StageDescriptor(stage);
            var buildDescriptor = new BuildDescriptor(build, project.Slug, hostUrl, false);
            var configDescriptor = new ConfigurationDescriptor(config);
            var projectDescriptor = new ProjectDescriptor(project);
            var sourceDescriptor = new SourcesDescriptor(repositories, build.Changesets);
            
            root.RegisterMember("Stage", stageDescriptor, false);
            root.RegisterMember("Build", buildDescriptor, false);
            root.RegisterMember("Configuration", configDescriptor, false);
            root.RegisterMember("Project", projectDescriptor, false);
            root.RegisterMember("Source", sourceDescriptor, false);
            // The same SourcesDescriptor instance is exposed as both Source and Repository.
            // Repository is the only member registered with true.
            root.RegisterMember("Repository", sourceDescriptor, true);
            root.RegisterMember("Workspace", new TextDescriptor(workspacePath) { Description = "The agent workspace path for the current build" }, false);

            return root;
        }
    }
}
