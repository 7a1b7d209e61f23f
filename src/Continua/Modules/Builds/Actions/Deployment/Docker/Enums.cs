using System.ComponentModel;
using NuGet.Versioning;

namespace Continua.Modules.Builds.Actions.Deployment.Docker
{
	/// <summary>
	/// Docker isolation モード
	/// </summary>
	public enum DockerIsolationMode
	{
		/// <summary>
		/// Default
		/// </summary>
		Default,
		/// <summary>
		/// Process
		/// </summary>
		Process,
		/// <summary>
		/// HyperV
		/// </summary>
		[Description("Hyper-V")]
		HyperV
	}

	/// <summary>
	/// Docker log level
	/// </summary>
	public enum DockerLogLevel
	{
		/// <summary>
		/// Debug
		/// </summary>
		Debug,
		/// <summary>
		/// Info
		/// </summary>
		Info,
		/// <summary>
		/// Warn
		/// </summary>
		Warn,
		/// <summary>
		/// Error
		/// </summary>
		Error,
		/// <summary>
		/// Fatal
		/// </summary>
		Fatal
	}

	/// <summary>
	/// Docker object type
	/// </summary>
	public enum DockerObjectType
	{
		/// <summary>
		/// Any
		/// </summary>
		Any,
		/// <summary>
		/// Container
		/// </summary>
		Container,
		/// <summary>
		/// Image
		/// </summary>
		Image,
		/// <summary>
		/// Volume
		/// </summary>
		Volume,
		/// <summary>
		/// Network
		/// </summary>
		Network,
		/// <summary>
		/// Node
		/// </summary>
		Node,
		/// <summary>
		/// Service
		/// </summary>
		Service,
		/// <summary>
		/// Task
		/// </summary>
		Task,
	}

	/// <summary>
	/// Docker selection format
	/// </summary>
	public enum DockerSelectionFormat
	{
		/// <summary>
		/// Go Template
		/// </summary>
		GoTemplate,
		/// <summary>
		/// JSON Path
		/// </summary>
		[Description("JSONPath")]
		JsonPath
	}
}
