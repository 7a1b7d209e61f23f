namespace Continua.Web.Builds.Models
{
    /// <summary>
    /// The import / export page: one of the two wizards.
    /// </summary>
    public class ImportExportModel
    {
        public ImportDetailsModel ImportDetails { get; set; }

        public ExportDetailsModel ExportDetails { get; set; }
    }
}
