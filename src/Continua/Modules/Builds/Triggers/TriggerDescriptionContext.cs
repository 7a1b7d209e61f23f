/*
 * Turns repository and configuration ids into display names for trigger descriptions by looking
 * them up through the repository and configuration managers.
 */
using System;
using Continua.Modules.Builds.API.Triggers;
using Continua.Modules.Builds.Repositories;

namespace Continua.Modules.Builds.Triggers
{
  public class TriggerDescriptionContext : ITriggerDescriptionContext
  {
    private readonly IRepositoryManager _repositoryManager;
    private readonly IConfigurationManager _configurationManager;

    public TriggerDescriptionContext(IRepositoryManager repositoryManager, IConfigurationManager configurationManager) {
      _repositoryManager = repositoryManager;
      _configurationManager = configurationManager;
    }

    public string GetRepositoryName(Guid repositoryId) {
      Repository repository = _repositoryManager.GetRepositoryById(repositoryId, false);
      // An id that matches no repository yields "(not found)".
      return repository?.Name ?? "(not found)";
    }

    public string GetFullConfigurationName(Guid configurationId) {
      Configuration configuration = _configurationManager.GetConfigurationById(configurationId, false, false);
      string configName = configuration?.Name ?? "(not found)";
      string projName = $"{configuration?.Project?.Name ?? ""}";
      // The project name is prefixed only when it has non-whitespace text: configuration Nightly
      // in project Web gives "Web : Nightly". An unknown id gives "(not found)", because the
      // project name is then empty.
      return string.IsNullOrWhiteSpace(projName) ? configName : projName + " : " + configName;
    }
  }
}
