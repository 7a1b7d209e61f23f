/*
 * Entity contract: a Guid identity, an archive flag, and two predicates over a property map.
 */
using System;
using System.Collections.Generic;

namespace Continua.Core.EntityInterfaces
{
	public interface IEntity
	{
		Guid Id { get; set; }
		bool Archived { get; set; }
		bool CanSendChangeMessage(Dictionary<string, object> propertyMap);
        bool IsTypeChange(Dictionary<string, object> propertyMap);
    }
}
