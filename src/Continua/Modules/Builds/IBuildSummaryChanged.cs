using Continua.Shared.Messaging;
using DTO = Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds;

/// <summary>
/// Message published when a build summary changes; the changed build is carried as a BuildDTO.
/// </summary>
public interface IBuildSummaryChanged : IMessage
{
	/// <summary>
	/// The build that was changed
	/// </summary>
	DTO::BuildDTO Build { get; set; }
}
