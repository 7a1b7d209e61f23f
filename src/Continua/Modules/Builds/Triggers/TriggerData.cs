/*
 * Persisted trigger record that keeps its plug-in as serialized XML text in PlugInString, together
 * with timestamps and a flag for whether it has fired since its last change. Setting PlugIn also
 * rewrites PlugInString.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Triggers;

namespace Continua.Modules.Builds.Triggers
{
  public class TriggerData
  {
    private TriggerPlugIn _triggerPlugIn;

    public TriggerData() {
    }

    public virtual int Id { get; set; }
    public virtual DateTime? LastTriggered { get; set; }
    public virtual DateTime? LastExecuted { get; set; }
    public virtual DateTime LastModified { get; set; }

    [Required]
    public virtual TriggerPlugIn PlugIn {
      get {
        // If no plug-in was set on this instance, every read deserializes PlugInString again and
        // does not store the result in the field. Null text gives null.
        if (_triggerPlugIn == null) {
          if (PlugInString == null) {
            return null;
          }

          return PluginXMLSerializer<TriggerPlugIn>.Deserialize(PlugInString);
        }

        return _triggerPlugIn;
      }
      set {
        _triggerPlugIn = value;
        PlugInString = PluginXMLSerializer<TriggerPlugIn>.Serialize(_triggerPlugIn);
      }
    }

    [Required]
    [StringLength(10485760)]
    public virtual string PlugInString { get; set; }

    public virtual bool TriggeredSinceModification { get; set; }
  }
}
