/*
 * Lists the three run states of a trigger: disabled, idle or executing. The enum is the only code
 * inside its region.
 */
#region Includes

using Continua.Modules.Builds.Triggers.PlugIns;
using Continua.Shared.Messaging;
using Continua.Variables;
using System.ComponentModel.DataAnnotations.Schema;
using Continua.Core.Entities;
using Newtonsoft.Json;
using Continua.Common.Enums;

#endregion

namespace Continua.Modules.Builds.Triggers;

#region TriggerStatus

public enum TriggerStatus
{
    Disabled,
    Idle,
    Executing
}

#endregion
