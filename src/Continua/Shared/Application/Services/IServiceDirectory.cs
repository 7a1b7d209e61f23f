namespace Continua.Shared.Application.Services
{
    /// <summary>
    /// The WCF services the application hosts for other machines.
    /// </summary>
    public interface IServiceDirectory
    {
        void RegisterIP<TInterface, TImplementation>();

        void Register<TInterface, TImplementation>(bool streamedResponse = false);

        (bool InitSuccessful, string ErrorMessage) OpenExternalServices();

        void CloseExternalServices();
    }
}
