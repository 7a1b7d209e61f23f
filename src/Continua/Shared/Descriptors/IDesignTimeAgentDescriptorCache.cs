namespace Continua.Shared.Descriptors
{
    /// <summary>
    /// Store keeps the reference it is given rather than copying it, so later changes to that
    /// descriptor show through Get.
    /// </summary>
    public interface IDesignTimeAgentDescriptorCache
    {
        /// <summary>
        /// Store a copy of the agent design time descriptor to be used for validation later
        /// </summary>
        void Store(IDescriptor agentDesignTimeDescriptor);

        /// <summary>
        /// Invalidate the agent design time descriptor saved
        /// </summary>
        void Invalidate();

        /// <summary>
        /// Get the current design time descriptor for this agent
        /// </summary>
        IDescriptor Get();
    }
}
