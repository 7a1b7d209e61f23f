/*
 * Contract with a settable WriteTo string and a Begin method returning a bool.
 */
namespace Continua.Shared.Data
{
    public interface IDatabaseMigrator
    {
        string WriteTo { get; set; }
        bool Begin();
    }
}
