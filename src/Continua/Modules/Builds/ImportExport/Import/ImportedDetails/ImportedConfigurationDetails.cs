/*
 * Holds the result of importing one configuration: the entity, an import id, how its Enabled flag
 * changed, and inherited security entries, with OldName starting empty and Created false.
 */
using System;
using Continua.Modules.Builds.Interfaces;
using Continua.Shared.Messaging;

namespace Continua.Modules.Builds.ImportExport.Import.ImportedDetails
{
    public class ImportedConfigurationDetails : ImportedSecurableItemDetails
    {
        public ImportedConfigurationDetails() : base(string.Empty, false)
        {
        }

        /// <summary>
        /// Indicates if the Enabled flag has changed by import.
        /// </summary>
        public EnableChangeType EnabledChanged { get; set; }

        public Configuration Configuration { get; set; }

        public Guid ImportId { get; set; }
    }
}
