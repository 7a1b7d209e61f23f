/*
 * Declares how trigger plug-ins are looked up for a configuration through a passed configuration
 * manager, plus trigger validation and a condition check that reports its explanation through an
 * out message.
 */
using System;
using System.Collections.Generic;
using Continua.API.PlugIns;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Exceptions;
using Continua.Shared.Messaging;

namespace Continua.Modules.Builds.Triggers;

public interface ITriggerManager
{
    IEnumerable<PlugInDescription> GetTriggerPlugIns(IConfigurationManager configurationManager, Guid configId);
    PlugInDescription GetTriggerPlugInByName(IConfigurationManager configurationManager, Guid configId, string name);
    void ValidateTrigger(Trigger trigger);

    bool CheckTriggerConditions(Trigger trigger, Build triggeringBuild, out string conditionsMessage);
}
