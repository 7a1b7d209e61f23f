using System;

namespace Continua.Modules.Builds.ImportExport
{
    /// <summary>
    /// Kinds of session that expiry purging can target.
    /// </summary>
    [Flags]
    public enum ImportExportSessionType
    {
        ExportSelection = 0,
        ImportSelection = 1,
        ImportDocument = 2,
        ExportContent = 3,
        Any = 4
    }
}
