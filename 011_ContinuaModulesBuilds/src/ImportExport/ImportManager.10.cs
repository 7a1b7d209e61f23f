namespace Continua.Modules.Builds.ImportExport
{
    public partial class ImportManager : IImportManager
    {
    }
}
