/*
 * Builds one nested dynamic export model from a project, its configurations, repositories, shared
 * resources, variables and access entries. Repositories are split by scope: global ones have
 * neither project nor configuration, project ones have a project but no configuration, and
 * configuration ones are matched by configuration Id. Each item is turned into a model by other
 * ToDynamicModel overloads, and null results are dropped. A collection is written only when it is
 * non-empty or defaults are being emitted. Per-call state in the instance fields is reset at the
 * start, so each export begins empty.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;

using Continua.Shared.Extensions;
using Continua.Shared.Messaging;
using Continua.Shared.Metrics;
using Continua.Shared.Variables;
using Continua.Core.Entities;
using Continua.SharedResources;
using Continua.Membership;
using Continua.API;
using Continua.API.PlugIns;
using Continua.Shared.Collections;
using Continua.StateMachine;
using Continua.Shared.Expressions;
using Continua.Stepping;
using System.Security.Policy;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Repositories;

using Continua.Modules.Builds.Descriptors;
using System.Diagnostics;
using System.Reflection;
using Continua.Modules.Builds.Common;
using System.ComponentModel.DataAnnotations;

namespace Continua.Modules.Builds.ImportExport.Export
{
    public partial class ExportModelConverter
    {
        /// <summary>
        /// Returns an ExpandoObject with header metadata, then top-level Repositories, Variables
        /// and SharedResources, then Project. Project-scoped sections and Configurations are
        /// attached to the project model, and IssueConnectors is added last.
        /// </summary>
        public object ToDynamicModel(VariableNamespace applicationVariableNameSpace,
                                     Project project,
                                     bool includeProjectDetails,
                                     IEnumerable<Configuration> configurations,
                                     IEnumerable<Repository> repositories,
                                     IEnumerable<SharedResource> sharedResources,
                                     List<Guid> variableIds,
                                     IEnumerable<AccessControlListEntry> projectAclEntries,
                                     Dictionary<Guid, IList<AccessControlListEntry>> configAclEntryDict,
                                     Dictionary<Guid, string> configurationFullNameDictionary,
                                     Action<string> addStatusMessage = null)
        {
            // A no-op callback stands in for a missing one, so every later status call can run
            // without a null check.
            _addStatusMessage = addStatusMessage ?? new Action<string>((s) => { });

            // This starts empty on every call, and this method never adds to it. Whatever
            // IssueConnectors receives at the end comes from work done inside the mapping calls
            // below.
            _issueConnectorModels = new Dictionary<string, object>();

            _typePlugInDescriptionDictionary = new Dictionary<string, PlugInDescription>();
            _typePlugInDefaultInstanceDictionary = new Dictionary<string, IPlugIn>();

            dynamic result = new ExpandoObject();
            // GetEntryAssembly can return null, for example when managed code is hosted by an
            // unmanaged process. In that case the assembly of the outermost frame on the current
            // stack is used.
            Assembly entryAssembly = Assembly.GetEntryAssembly() ?? new StackTrace().GetFrames().Last().GetMethod().Module.Assembly;
            // Falls back to the literal "unknown" when no assembly or version can be read.
            result.ServerVersion = entryAssembly?.GetAssemblyVersion()?.ToString() ?? "unknown";

            string projectNameToExport = project == null ? "no project" : string.Format("project '{0}'", project.Name);
            // Each configuration name is wrapped in single quotes before the helper joins them
            // into one phrase.
            string configurationsToExport = configurations.Any() ? "configurations " + configurations.Select(c => $"'{c.Name}'").ToCommaDelimitedEnglishSentance() : "no configurations";
            // The time is read once, so the description, server time and UTC time all describe the
            // same instant.
            DateTime exportTimeAsServer = DateTime.Now;
            DateTime exportTimeAsUtc = exportTimeAsServer.ToUniversalTime();
            result.Description = $"Export of {configurationsToExport} from {projectNameToExport} run on {exportTimeAsServer.ToLongDateString()} at {exportTimeAsServer.ToLongTimeString()} (server time)";
            result.ServerTime = $"{exportTimeAsServer.ToShortDateString()} {exportTimeAsServer.ToLongTimeString()}";
            result.UTCTime = $"{exportTimeAsUtc.ToShortDateString()} {exportTimeAsUtc.ToLongTimeString()}";
            result.ServerTimeZone = TimeZoneInfo.Local.DisplayName;
            result.ServerCulture = System.Globalization.CultureInfo.CurrentCulture.Name;
            result.EncryptedSensitiveVariablesIncluded = _includeEncryptedSensitiveVariables;
            result.DefaultsOmitted = !_emitDefaults;

            IEnumerable<Repository> globalRepositories = repositories.Where(r => r.Project == null && r.Configuration == null);
            // This emit rule repeats for every section. With _emitDefaults false and no global
            // repositories, the Repositories property is never created on the model at all, rather
            // than being set to an empty list.
            if (_emitDefaults || !globalRepositories.IsNullOrEmpty())
            {
                _addStatusMessage("Mapping global repositories");
                // Sorting by name gives a stable order between exports, and the Where step drops
                // any item the per-item overload mapped to null.
                result.Repositories = globalRepositories
                                            .OrderBy(r => r.Name)
                                            .Select(x => ToDynamicModel(x))
                                            .Where(x => x != null)
                                            .ToList();
            }

            // Only variables whose ids appear in variableIds are taken from the application
            // namespace.
            IList<Variable> globalVariables = applicationVariableNameSpace.GetVariablesInList(variableIds, false, false);
            if (_emitDefaults || !globalVariables.IsNullOrEmpty(false))
            {
                _addStatusMessage("Mapping application variables");
                result.Variables = globalVariables
                                        .OrderBy(v => v.Name)
                                        .Select(x => ToDynamicModel(x, null))
                                        .Where(x => x != null)
                                        .ToList();
            }

            if (_emitDefaults || !sharedResources.IsNullOrEmpty())
            {
                _addStatusMessage("Mapping shared resources");
                // Shared resources are ordered by their type-qualified full name, not by plain
                // name.
                result.SharedResources = sharedResources.OrderBy(sr => sr.FullNameWithType)
                                                        .Select(x => ToDynamicModel(x))
                                                        .Where(x => x != null)
                                                        .ToList();
            }

            if (_emitDefaults || project != null)
            {
                _addStatusMessage("Mapping project");
                // The project model stored here is the object that the later project repositories,
                // project variables, permissions and configurations are attached to, so those
                // steps must run after this one.
                result.Project = ToDynamicModel(project, includeProjectDetails);
            }

            IEnumerable<Repository> projectRepositories = repositories.Where(r => r.Project != null && r.Configuration == null);
            if (_emitDefaults || !projectRepositories.IsNullOrEmpty())
            {
                _addStatusMessage("Mapping project repositories");
                // Repositories tied to a configuration are excluded here and exported under their
                // configuration instead.
                result.Project.Repositories = projectRepositories.OrderBy(r => r.Name)
                                                              .Select(x => ToDynamicModel(x))
                                                              .Where(x => x != null)
                                                              .ToList();
            }

            // Without a project there are no project variables to map.
            IList<Variable> projectVariables = project == null ? new List<Variable>() : project.Variables.GetVariablesInList(variableIds);
            if (_emitDefaults || !projectVariables.IsNullOrEmpty(false))
            {
                _addStatusMessage("Mapping project variables");
                result.Project.Variables = projectVariables.OrderBy(v => v.Name)
                                                           .Select(x => ToDynamicModel(x, null))
                                                           .Where(x => x != null)
                                                           .ToList();
            }

            if (_emitDefaults || !projectAclEntries.IsNullOrEmpty())
            {
                _addStatusMessage("Mapping project permissions");
                // Permission entries keep their input order instead of being sorted.
                result.Project.SecurityEntries = projectAclEntries.Select(x => ToDynamicModel(x))
                                                                  .Where(x => x != null)
                                                                  .ToList();
            }

            _addStatusMessage("Mapping configurations");
            var configs = new List<object>();
            foreach (var config in configurations.OrderBy(v => v.Name))
            {
                // Unlike the application and project variables, configuration variables are not
                // filtered by variableIds; every variable in the configuration's namespace is
                // passed on.
                IList<Variable> configVariables = config.VariableNamespace.GetAllVariables(false, false);
                // Repositories are matched to the configuration by Id, not by object reference.
                IEnumerable<Repository> configRepositories = repositories.Where(r => r.Configuration != null && r.Configuration.Id == config.Id);

                _addStatusMessage($"Mapping configuration: {config.Name}");
                // The configuration model is dynamic, so Repositories and SecurityEntries can be
                // added to it after it is built.
                dynamic configModel = ToDynamicModel(config, configVariables, configurationFullNameDictionary);

                if (_emitDefaults || !configRepositories.IsNullOrEmpty())
                {
                    _addStatusMessage("Mapping configuration repositories");
                    configModel.Repositories = configRepositories.OrderBy(v => v.Name)
                                                                 .Select(x => ToDynamicModel(x))
                                                                 .Where(x => x != null)
                                                                 .ToList();
                }

                // A configuration with no key in configAclEntryDict gets no SecurityEntries, even
                // when _emitDefaults is true.
                if (configAclEntryDict.ContainsKey(config.Id))
                {
                    IList<AccessControlListEntry> configAclEntries = configAclEntryDict[config.Id];
                    if (_emitDefaults || !configAclEntries.IsNullOrEmpty(false))
                    {
                        _addStatusMessage("Mapping configuration permissions");
                        configModel.SecurityEntries = configAclEntries.Select(x => ToDynamicModel(x))
                                                                      .Where(x => x != null)
                                                                      .ToList();
                    }
                }

                // Configuration models are always collected; the emit rule is applied only once to
                // the whole list below.
                configs.Add(configModel);
            }

            // Configurations are placed under the project model, not at the top level of the
            // result.
            if (_emitDefaults || !configs.IsNullOrEmpty())
                result.Project.Configurations = configs;

            // Issue connectors are keyed by string, so each key appears once in the output even if
            // several configurations map the same one. The property holds the dictionary's live
            // value collection.
            if (_emitDefaults || !_issueConnectorModels.Values.IsNullOrEmpty())
                result.IssueConnectors = _issueConnectorModels.Values;

            return result;
        }
    }
}
