/*
 * Supplies the drop-down options for a repository property: every repository of the configuration
 * given to the constructor, sorted by name, with its Id as the value and its name as the label.
 * Repositories whose plug-in type inherits BranchAwareVersionControlPlugIn are tagged "DVCS";
 * others get a null tag.
 */
using System.Collections.Generic;
using System.Linq;
using Continua.Projects;
using Continua.Modules.Builds.Repositories.PlugIns;
using Continua.Modules.Builds.Repositories;
using Continua.Modules.Builds.Triggers.PlugIns;
using Continua.API.PlugIns;
using Continua.Shared.Extensions;

namespace Continua.Modules.Builds.Triggers.PlugIns
{
    public class RepositoryPropertyValueOptionsGetter : IPlugInPropertyValueOptionsGetter
    {
        IApplicationSessionContext _sessionContext;
        Project _project;
        Configuration _config;

        public RepositoryPropertyValueOptionsGetter(IApplicationSessionContext sessionContext, Project project, Configuration config)
        {
            _sessionContext = sessionContext;
            _project = project;
            _config = config;
        }

        #region IPlugInPropertyValueOptionsGetter Members

        string GetTag(Repository repository)
        {
            return repository.PlugIn.GetType().Inherits<BranchAwareVersionControlPlugIn>() ? "DVCS" : null;
        }

        public IEnumerable<PlugInPropertyValueOption> GetValueOptions(System.Type targetType, System.Type pluginType = default(System.Type))
        {
            // Sorting by Name before projecting keeps the options alphabetical, and ToArray builds
            // a fresh array on each call.
            return _config.Repositories
                .OrderBy(x => x.Name)
                .Select(x => new PlugInPropertyValueOption(x.Id.ToString(), x.Name, GetTag(x)))
                .ToArray();
        }

        #endregion
    }
}
