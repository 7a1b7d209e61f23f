/*
 * Declares a cache contract for storing, fetching and invalidating descriptors, each optionally
 * under a run-time key.
 */
namespace Continua.Shared.Descriptors
{
	public interface IAgentDescriptorCache
	{
		IDescriptor Get(string runTimeKey = null);
		void Invalidate(string runTimeKey = null);
		void InvalidateAll();
		void Store(IDescriptor agentDescriptor, string runTimeKey = null);
	}
}
