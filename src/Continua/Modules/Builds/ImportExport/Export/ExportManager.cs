/*
 * Builds the text of an export for one user's selections by gathering the project permissions,
 * repositories, shared resources, configurations with their permissions, the project and the
 * application variable namespace, then handing them to ExportModelConverter to get a dynamic
 * model. The model is serialised with YamlDotNet as YAML or as JSON-compatible output, and JSON
 * output is then re-indented with Newtonsoft. A status message is posted through the session
 * manager, keyed by the user id, before each step. The configuration step must run before the
 * project step, because the project can come from the first selected configuration. Before
 * conversion, PopulateAgentDetails sets agent host and port on the quota objects it enumerates.
 */
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Interfaces;
using Continua.Membership;
using Continua.Shared.Expressions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using Continua.Variables;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Continua.Modules.Builds.Common.Enums;
using Continua.Modules.Builds.ImportExport.Import;
using Continua.Modules.Builds.Issues;
using Continua.Projects;
using Continua.SharedResources;
using Continua.Core.Entities;
using Continua.Modules.Builds.Agents;
using Continua.Modules.Builds.Repositories;
using Continua.Shared.Variables;
using IVariableNamespaceManager = Continua.Variables.IVariableNamespaceManager;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using Newtonsoft.Json.Linq;
// ReSharper disable ParameterHidesMember

namespace Continua.Modules.Builds.ImportExport.Export
{
    /// <summary>
    /// Holds only the injected services and keeps no state between calls, so each export depends
    /// only on its arguments and what the managers return.
    /// </summary>
    public class ExportManager : IExportManager
    {
        private readonly IConfigurationManager _configurationManager;
        private readonly IProjectManager _projectManager;
        private readonly IRepositoryManager _repositoryManager;
        private readonly ISharedResourceManager _sharedResourceManager;
        private readonly IVariableNamespaceManager _variableNamespaceManager;
        private readonly IAclManager _aclManager;
        private readonly IImportExportSessionManager _importExportSessionManager;
        private readonly IServerAgentManager _serverAgentManager;
        private readonly ILogger _log;

        public ExportManager(IImportExportSessionManager importExportSessionManager,
            IConfigurationManager configManager,
            IProjectManager projectManager,
            IVariableNamespaceManager variableNamespaceManager,
            IAclManager aclManager,
            IRepositoryManager repositoryManager,
            ISharedResourceManager sharedResourceManager,
            IServerAgentManager serverAgentManager,
            ILogger log)
        {
            _configurationManager = configManager;
            _projectManager = projectManager;
            _repositoryManager = repositoryManager;
            _sharedResourceManager = sharedResourceManager;
            _variableNamespaceManager = variableNamespaceManager;
            _aclManager = aclManager;
            _importExportSessionManager = importExportSessionManager;
            _serverAgentManager = serverAgentManager;
            _log = log;
        }

        /// <summary>
        /// Fills in host name and port on agent quotas so the export can identify agents by address
        /// on another installation. Quotas with no agent, or whose agent is no longer registered,
        /// are left unchanged.
        /// </summary>
        private void PopulateAgentDetails(IEnumerable<SharedResource> sharedResources)
        {
            // The agent list is fetched once and searched in memory for each quota.
            var registeredAgents = _serverAgentManager.GetRegisteredAgents();

            foreach (var sharedResource in sharedResources)
            {
                if (sharedResource.Items == null)
                    continue;

                foreach (var sharedResourceItem in sharedResource.Items)
                {
                    if (sharedResourceItem.Quotas == null)
                        continue;

                    foreach (var sharedResourceQuoteItem in sharedResourceItem.Quotas)
                    {
                        // An empty AgentId marks a quota that is not bound to an agent, so there
                        // is nothing to look up for it.
                        if (sharedResourceQuoteItem.AgentId == Guid.Empty)
                            continue;

                        // Each quota does a linear search of the agent list. For example, 3
                        // registered agents and 10 agent-bound quotas mean at most 30 id
                        // comparisons.
                        var agent = registeredAgents.FirstOrDefault(a => a.Id == sharedResourceQuoteItem.AgentId);

                        if (agent == null)
                            continue;

                        // Any host name or port already on the quota is overwritten with the
                        // values of the currently registered agent.
                        sharedResourceQuoteItem.AgentHostName = agent.Hostname;
                        sharedResourceQuoteItem.AgentPort = agent.Port;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the export text in YAML or JSON and posts progress for the user as it goes. On
        /// missing selections it posts a failure and returns an empty string.
        /// </summary>
        public string GetExportContent(Guid userId, ExportSelectionDTO selections)
        {
            string resultText = string.Empty;

            // An empty ProjectId fails the export even when configurations are selected whose own
            // project would be used.
            if (selections == null || selections.ProjectId == Guid.Empty)
            {
                _importExportSessionManager.AddStatusMessage(userId, ExportStatus.Failed, "No selections provided!");
                return resultText;
            }

            // This message is posted whether or not permissions are included. With the flag off,
            // the converter gets an empty sequence rather than null.
            _importExportSessionManager.AddStatusMessage(userId, ExportStatus.Exporting, "Getting project permissions&hellip;");
            IEnumerable<AccessControlListEntry> projectAclEntries = Enumerable.Empty<AccessControlListEntry>();
            if (selections.IncludeProjectPermissions)
            {
                projectAclEntries = _aclManager.GetAclForSecurableById(selections.ProjectId).Entries;
            }

            _importExportSessionManager.AddStatusMessage(userId, ExportStatus.Exporting, "Getting repositories&hellip;");
            var repositories = Enumerable.Empty<Repository>();
            // The Any() calls assume the Ids lists are non-null.
            if (selections.RepositoryIds.Any())
            {
                repositories = _repositoryManager.GetRepositoriesInList(selections.RepositoryIds, false);
            }

            _importExportSessionManager.AddStatusMessage(userId, ExportStatus.Exporting, "Getting shared resources&hellip;");
            var sharedResources = Enumerable.Empty<SharedResource>();
            if (selections.SharedResourceIds.Any())
            {
                sharedResources = _sharedResourceManager.GetSharedResourcesInList(selections.SharedResourceIds);

                // Agent lookup is skipped unless some item is agent-bound.
                if (sharedResources.Any(x => x.Items != null && x.Items.Any(i => i.ForAgent)))
                    PopulateAgentDetails(sharedResources);
            }

            // Keyed by configuration id. It stays empty when no configurations are selected or
            // permissions are not requested.
            Dictionary<Guid, IList<AccessControlListEntry>> configPermissions = new Dictionary<Guid, IList<AccessControlListEntry>>();
            var selectedConfigs = Enumerable.Empty<Configuration>();
            Project configProject = null;
            // This stays null when no configuration is selected, and the converter then receives
            // null for the id map.
            Dictionary<Guid, string> allConfigIds = null;
            if (selections.ConfigurationIds.Any())
            {
                _importExportSessionManager.AddStatusMessage(userId, ExportStatus.Exporting, "Getting configurations&hellip;");
                // All configurations are loaded, not just the selected ones, because the converter
                // needs every id mapped to "projectSlug::name" to resolve references to other
                // configurations.
                var configs = _configurationManager.GetConfigurations(true).ToList();
                // ToDictionary throws if two configurations share an id. A configuration whose
                // Project is null maps to "::Name", since the null slug adds nothing to the
                // string. For example, "Build" in project slug "web" maps to "web::Build".
                allConfigIds = configs.ToDictionary(c => c.Id, c => c.Project?.Slug + "::" + c.Name);
                // The hash set keeps each membership test constant-time while filtering the full
                // configuration list.
                var configurationIds = selections.ConfigurationIds.ToHashSet();
                // This is deferred and evaluated again on each enumeration, both here and in the
                // converter.
                selectedConfigs = configs.Where(c => configurationIds.Contains(c.Id));
                // FirstOrDefault follows the order of the configuration list, not the order of the
                // selected ids.
                var firstConfig = selectedConfigs.FirstOrDefault();
                if (firstConfig != null)
                {
                    // The project of the first selected configuration takes priority over
                    // selections.ProjectId. The lookup by id runs only when no configuration is
                    // selected.
                    configProject = firstConfig.Project;
                }

                if (selections.IncludeConfigurationPermissions)
                {
                    _importExportSessionManager.AddStatusMessage(userId, ExportStatus.Exporting, "Getting configuration permissions&hellip;");
                    foreach (var config in selectedConfigs)
                    {
                        // Each selected configuration needs its own ACL lookup, so the number of
                        // calls grows with the selection.
                        AccessControlList acl = _aclManager.GetAclForSecurableById(config.Id);
                        if (acl != null)
                        {
                            // Configurations with no ACL are left out of the map rather than given
                            // an empty entry.
                            configPermissions.Add(config.Id, acl.Entries);
                        }
                    }
                }
            }


            _importExportSessionManager.AddStatusMessage(userId, ExportStatus.Exporting, "Getting project&hellip;");
            // Also covers a selected configuration whose Project is null, and ids that match no
            // loaded configuration, which leave selectedConfigs empty.
            if (configProject == null)
            {
                configProject = _projectManager.GetProjectById(selections.ProjectId);
            }

            _importExportSessionManager.AddStatusMessage(userId, ExportStatus.Exporting, "Getting application variables namespace&hellip;");
            var applicationVariableContainer = _variableNamespaceManager.GetApplicationNamespace();

            _importExportSessionManager.AddStatusMessage(userId, ExportStatus.Exporting, "Creating export model&hellip;");
            // Captures userId so the converter can post its own progress, with the same "&hellip;"
            // suffix and Exporting status as the direct messages.
            Action<string> statusMessageAction = (message) => _importExportSessionManager.AddStatusMessage(userId,
                ExportStatus.Exporting, message + "&hellip;");
            // Sensitive variables are included only in encrypted form, and only when asked.
            var modelConverter = new ExportModelConverter(selections.IncludeEncryptedSensitiveVariables, selections.OmitDefaults);

            // The model is dynamic, so a mismatch between its shape and what the serializer
            // expects only shows up when this runs.
            dynamic model = modelConverter.ToDynamicModel(applicationVariableContainer, configProject, selections.IncludeProjectDetails,
                selectedConfigs, repositories, sharedResources, selections.VariableIds, projectAclEntries, configPermissions, allConfigIds,
                statusMessageAction);

            _importExportSessionManager.AddStatusMessage(userId, ExportStatus.Exporting, "Serialising export model&hellip;");
            // With aliases disabled, a repeated object reference is written out in full each time
            // instead of as a YAML anchor and alias. This keeps the output usable as JSON.
            var serializerBuilder = new SerializerBuilder()
                .DisableAliases();
            // JsonCompatible makes YamlDotNet emit JSON syntax. The custom emitter is applied only
            // on the YAML path, wrapping the next emitter in the chain.
            if (selections.ExportFormat == ExportFormat.Json)
                serializerBuilder = serializerBuilder.JsonCompatible();
            else
                serializerBuilder = serializerBuilder.WithEventEmitter<MultilineScalarFlowStyleEmitter>(
                    next => new MultilineScalarFlowStyleEmitter(next));
            var serializer = serializerBuilder.Build();

            using (ExtendedStringWriter writer = new ExtendedStringWriter(Encoding.UTF8))
            {
                serializer.Serialize(writer, model);
                // The text is read inside the using block, before the writer is disposed.
                resultText = writer.ToString();
            }

            if (selections.ExportFormat == ExportFormat.Json)
            {
                try
                {
                    _importExportSessionManager.AddStatusMessage(userId, ExportStatus.Exporting, "Formatting json&hellip;");
                    // Reformatting is only cosmetic: if parsing fails, the unformatted JSON is
                    // still returned and a warning is posted.
                    resultText = JObject.Parse(resultText).ToString();
                }
                catch (Exception ex)
                {
                    // The status is a Warning, not Failed, so the export still completes with the
                    // unformatted text.
                    _importExportSessionManager.AddStatusMessage(userId, ExportStatus.Warning, "An error occurred while parsing JSON content for formatting: " + ex.Message);
                    _log.Debug("Import Export Manager", "An error occurred while parsing JSON content for formatting: " + ex.Message);
                }
            }

            return resultText;
        }
    }
}
