/*
 * Shared base for actions that run Octo.exe, supplying the Log Level option and the process setup
 * they have in common. Its default property collector looks for Octo.exe on the PATH and records
 * the result under the property name Path. PropertyCollectorPattern picks out the collector
 * properties that belong to this tool, and processes run from the workspace folder unless a
 * subclass overrides GetWorkingDirectory.
 */
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Actions
{
  [DataContract]
  public class OctoActionBase : BuildExecuteAction
  {
    #region Properties

    [DataMember(Order = 80)]
    [PlugInProperty("Options", "Log Level", Order = 80, Group = "Options", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Default = "Default")]
    public virtual OctoLogLevel LogLevel { get; set; }

    #endregion

    #region Methods

    public override IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors()
    {
      return new[]
      {
        new PropertyCollectorDefinition(
          new Guid("{D9D0DF8C-6713-45B1-AB34-84E60071A4DC}"),
          "Octo.Default",
          "Default property collector for Octo.exe tool.",
          new PathFinderPlugIn()
          {
            Executable = "Octo.exe",
            PropertyName = "Path",
            SearchPaths = new string[] { @"%PATH%" }
          })
      };
    }

    public override string PropertyCollectorPattern
    {
      get
      {
        // Matches "Octo" exactly or any name that starts with "Octo.", such as "Octo.Default", but
        // not a name like "OctoPack".
        return "^Octo(?:\\.|$)";
      }
    }

    protected override string GetWorkingDirectory(IBuildSteppingContext context)
    {
      return context.GetWorkspacePath();
    }

    #endregion
  }
}
