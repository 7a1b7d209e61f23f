/*
 * Two serializable enums: validation outcomes reported for artifact rules, and the viewer kinds
 * for an artifact. Values are implicit ordinals, so inserting a member renumbers those after it.
 */
using System;

namespace Continua.Modules.Builds.Common
{
  [Serializable]
  public enum ArtifactRuleMessages
  {
    InvalidViewerType,
    ViewerTypeNotSpecified,
    DoubleColonArchiveRule,
    MissingArchive,
    UnsupportedArchiveType,
    TwoOperators,
    NoOperator,
    InvalidArchiveDestinationPath,
    InvalidPattern,
    InvalidArchiveFilter,
    InvalidOperator
  }

  [Serializable]
  public enum ArtifactViewerTypes
  {
    Nunit,
    Image,
    Variable,
    Text
  }
}
