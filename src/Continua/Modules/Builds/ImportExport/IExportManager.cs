/*
 * Declares one operation that produces a user's export content as a string from their export
 * selections.
 */
using System;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds.ImportExport
{
    public interface IExportManager
    {
        string GetExportContent(Guid userId, ExportSelectionDTO selections);
    }
}
