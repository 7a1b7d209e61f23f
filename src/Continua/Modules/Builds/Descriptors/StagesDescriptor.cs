/*
 * Exposes a build's stages, sorted by their Order value, as a queryable collection whose First,
 * Where and similar members come from TypedCollectionDescriptor; a null stage list or a null build
 * gives an empty collection.
 */
using System.Collections.Generic;
using System.Linq;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Descriptors;
using Continua.Shared.Extensions;
using Continua.Shared.Exceptions;

namespace Continua.Modules.Builds.Descriptors
{
	public class StagesDescriptor : TypedCollectionDescriptor<StageDTO, StageDetails>
	{
		/// <summary>
		/// Leaves itemDetails null, so GetObject on such an instance falls back to its Parent.
		/// </summary>
		protected StagesDescriptor()
		{
			items = new List<StageDTO>();
		}

		public StagesDescriptor(IEnumerable<StageDTO> stages) : this()
		{
			items = (stages == null ? new List<StageDTO>() : stages.OrderBy(s => s.Order).ToList());
			// itemDetails stays a deferred query over stages, so each enumeration re-sorts and
			// builds new StageDetails objects.
			itemDetails = (stages == null ? new List<StageDetails>() : stages.OrderBy(s => s.Order).Select(s => new StageDetails(s)));
		}

		public StagesDescriptor(BuildDTO build) : this(build?.Stages) {}

		public override IDescriptor Parent { get; set; }

		public override IDescriptor ItemDescriptor => new StageDescriptor();

		public override TypedCollectionDescriptor<StageDTO, StageDetails> CollectionDescriptor => new StagesDescriptor();
	}
}
