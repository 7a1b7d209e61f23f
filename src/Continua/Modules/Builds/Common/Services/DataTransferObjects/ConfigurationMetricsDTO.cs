/*
 * Maps strings to integer totals in StateTime, which starts as an empty dictionary.
 */
using Continua.Common.Services.DataTransferObjects;
using System.Collections.Generic;
using Continua.DTO;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
	/// <summary>
	/// Lacks the DataContract attribute that its neighbouring types carry.
	/// </summary>
	public class ConfigurationMetricsDTO : DataTransferObject
	{
        public ConfigurationMetricsDTO()
		{
            StateTime = new Dictionary<string, int>();
        }

        public IDictionary<string, int> StateTime
        {
            get;
            set;
        }
	}
}
