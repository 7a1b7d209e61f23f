using Continua.Shared.Descriptors;

namespace Continua.Modules.Builds.PropertyCollectors.PlugIns
{
	/// <summary>
	/// Links the VSTest plug-in to its namespace; the factory lambda creates child descriptors.
	/// </summary>
	public class VSTestDescriptor : PropertyCollectorDescriptor<VSTestPlugIn>
	{
		/// <summary>Initializes a new instance of <see cref="VSTestDescriptor" />.</summary>
		/// <param name="namespace">The descriptor namespace.</param>
		/// <param name="plugIn">The associated plug-in.</param>
		public VSTestDescriptor(string @namespace, VSTestPlugIn plugIn)
			: base(@namespace, plugIn, (n, p) => new VSTestDescriptor(n, p))
		{
		}
	}
}
