/*
 * Declares one operation that imports an already parsed document for a user, guided by that user's
 * import selections, and returns the imported items.
 */
using System;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.ImportExport.Import;
namespace Continua.Modules.Builds.ImportExport
{
    public interface IImportManager
    {
        ImportedItems ImportDocument(Guid userId, ImportSelectionDTO selections, ImportedDocument importedDocument);
    }
}
