using System;
using System.Collections.Generic;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.Descriptors
{
	/// <summary>
	/// Flattens a stage into a case-insensitive name-to-value map read by StageDescriptor.
	/// </summary>
	public class StageDetails : ICollectionItemDetails<StageDTO>
	{
		public StageDetails(StageDTO stageDTO)
		{
			Object = stageDTO;
			// OrdinalIgnoreCase lets "isError" find "IsError"; duplicate keys differing only in
			// case would throw on Add.
			Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			if (stageDTO == null)
			{
				// A null stage leaves the map empty, and ToString then falls back to the type
				// name.
				return;
			}
			// Null text fields become empty strings so expressions never see null for names.
			Properties.Add("Name", stageDTO.Name ?? string.Empty);
			Properties.Add("AgentName", stageDTO.AgentName ?? string.Empty);
			Properties.Add("Elapsed", stageDTO.Elapsed);
			Properties.Add("Finished", stageDTO.Finished);
			Properties.Add("HasWarnings", stageDTO.HasWarnings);
			Properties.Add("IsSpecial", stageDTO.IsSpecial);
			Properties.Add("Metrics", stageDTO.Metrics);
			Properties.Add("Order", stageDTO.Order);
			Properties.Add("Started", stageDTO.Started);
			// IsSuccessful, IsError and IsFailure are derived from State rather than stored flags.
			Properties.Add("IsSuccessful", stageDTO?.State.IsStageSuccess() ?? false);
			Properties.Add("IsError", stageDTO?.State.IsError() ?? false);
			Properties.Add("IsFailure", stageDTO?.State.IsFailure() ?? false);
		}

		public IDictionary<string, object> Properties { get; }
		public StageDTO Object { get; }

		public override string ToString()
		{
			// if don't have an actual name property then return the base ToString() on this object which one
			// would expect to output it's current type
			if (!Properties.ContainsKey("Name"))
			{
				// Reached only for a null stage, since every non-null stage adds "Name".
				return base.ToString();
			}
			// otherwise return the value of the name property
			return Properties["Name"].ToString();
		}
	}
}
