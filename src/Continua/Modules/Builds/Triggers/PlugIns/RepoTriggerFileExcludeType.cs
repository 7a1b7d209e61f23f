/*
 * Lists how exclude patterns are weighed against changeset file and folder paths.
 */
using JetBrains.Annotations;

namespace Continua.Modules.Builds.Triggers.PlugIns;

public enum RepoTriggerFileExcludeType
{
    AllFileAndFolderPathsMatchExcludePatterns,
    AnyFileAndFolderPathsMatchExcludePatterns,
    AllFileAndFolderPathsDoNotMatchExcludePatterns
}
