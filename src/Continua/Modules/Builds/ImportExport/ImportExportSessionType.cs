/*
 * Defines import and export session kinds as bit flags that can be combined.
 */
using System;

namespace Continua.Modules.Builds.ImportExport
{
    [Flags]
    public enum ImportExportSessionType
    {
        ExportSelection = 1,
        ImportSelection = 2,
        ImportDocument = 4,
        ExportContent = 8,
        /// <summary>
        /// Any is 1 | 2 | 4 | 8 = 15, so it holds every kind. A partial mix such as ImportSelection
        /// | ImportDocument would be 6.
        /// </summary>
        Any = ExportSelection | ImportSelection | ImportDocument | ExportContent
    }
}
