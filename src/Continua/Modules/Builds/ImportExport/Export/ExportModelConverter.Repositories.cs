/*
 * Converts a repository into a dynamic export model: an ExpandoObject holding its name and
 * plug-in, plus only those settings that differ from a lazily created default repository, unless
 * _emitDefaults forces them out. Disabled times, user mappings and the plug-in are converted
 * through other ToDynamicModel overloads. Issue connectors are not nested in the model; each one
 * is converted into the shared _issueConnectorModels dictionary, keyed by name, and the repository
 * model keeps only that name.
 */
#region Using Directives

using System.Dynamic;
using System.Linq;

using Continua.Modules.Builds.Repositories;
using Continua.Shared.Extensions;

#endregion

namespace Continua.Modules.Builds.ImportExport.Export
{
    /// <summary>
    /// Handles the conversion of objects to dynamic export models.
    /// </summary>
    public partial class ExportModelConverter
    {
        #region Helper Methods

        #region Export Model Conversion Methods

        private dynamic ToDynamicModel(Repository repository)
        {
            // A null repository, or one without a plug-in, yields null, which the list conversions
            // in this converter filter out.
            if (repository?.PlugIn == null)
            {
                return null;
            }

            dynamic model = new ExpandoObject();

            // Created on first use and kept in the field, so later calls compare against the same
            // default instance.
            _defaultRepository = _defaultRepository ?? new Repository();

            model.Name = repository.Name;
            model.PlugIn = ToDynamicModel(repository.PlugIn, null, null, null);

            if (_emitDefaults || repository.Enabled != _defaultRepository.Enabled)
            {
                model.Enabled = repository.Enabled;
            }

            if (_emitDefaults || !repository.DisabledTimes.IsNullOrEmpty(false))
            {
                // Nested conversions that return null are dropped, so the list holds only
                // converted entries.
                model.DisabledTimes = repository.DisabledTimes.Select((x) => ToDynamicModel(x)).Where((x) => x != null).ToList();
            }

            if (_emitDefaults || IsNotEquivalentText(repository.ChangesetExcludePatterns, _defaultRepository.ChangesetExcludePatterns))
            {
                model.ChangesetExcludePatterns = repository.ChangesetExcludePatterns;
            }

            if (_emitDefaults || IsNotEquivalentText(repository.PathIncludePatterns, _defaultRepository.PathIncludePatterns))
            {
                model.PathIncludePatterns = repository.PathIncludePatterns;
            }

            if (_emitDefaults || IsNotEquivalentText(repository.PathExcludePatterns, _defaultRepository.PathExcludePatterns))
            {
                model.PathExcludePatterns = repository.PathExcludePatterns;
            }

            if (_emitDefaults || repository.Interval != _defaultRepository.Interval)
            {
                model.Interval = repository.Interval;
            }

            if (repository.IssueConnector != null)
            {
                var issueConnectorName = repository.IssueConnector.Name;

                if (_emitDefaults || !string.IsNullOrWhiteSpace(issueConnectorName))
                {
                    model.IssueConnectorName = issueConnectorName;
                }

                // Only the first connector seen under a given name is converted; later
                // repositories using that name add nothing more.
                if (!_issueConnectorModels.ContainsKey(issueConnectorName))
                {
                    _issueConnectorModels.Add(issueConnectorName, ToDynamicModel(repository.IssueConnector));
                }
            }

            if (_emitDefaults || !repository.Mappings.IsNullOrEmpty(false))
            {
                // Sorting by repository name, then username, gives the mappings a fixed output
                // order whatever order they are stored in.
                model.UserMappings = repository.Mappings.OrderBy((m) => m.Repository?.Name).ThenBy((m) => m.Username).Select((x) => ToDynamicModel(x)).Where((x) => x != null).ToList();
            }

            if (_emitDefaults || repository.PollingType != _defaultRepository.PollingType)
            {
                model.PollingType = repository.PollingType;
            }

            if (_emitDefaults || repository.Timeout != _defaultRepository.Timeout)
            {
                model.Timeout = repository.Timeout;
            }

            if (_emitDefaults || repository.CheckoutFiles != _defaultRepository.CheckoutFiles)
            {
                model.CheckoutFiles = repository.CheckoutFiles;
            }

            return model;
        }
        
        #endregion

        #endregion
    }
}
