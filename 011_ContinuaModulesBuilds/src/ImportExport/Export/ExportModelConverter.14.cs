namespace Continua.Modules.Builds.ImportExport.Export
{
    public partial class ExportModelConverter
    {
    }
}
