using System;
using System.Collections.Generic;
using YamlDotNet.RepresentationModel;

namespace Continua.Modules.Builds.ImportExport.Import
{
    /// <summary>
    /// import entity
    /// </summary>
    public class ImportedEntity
    {
        /// <summary>Gets or sets the import identifier.</summary>
        public Guid ImportId { get; set; }

        /// <summary>Gets the imported node.</summary>
        public YamlMappingNode Node { get; protected set; }

        /// <summary>Gets or sets the imported document.</summary>
        public ImportedDocument ImportedDocument { get; set; }

        /// <summary>Gets the validation messages.</summary>
        public IList<string> ValidationMessages { get; protected set; }

        /// <summary>Initializes a new instance of the <see cref="ImportedEntity"/> class.</summary>
        public ImportedEntity()
        {
            // Each instance gets a new ImportId, so two loads of the same YAML give different
            // identifiers.
            ImportId = Guid.NewGuid();
            ValidationMessages = new List<string>();
            ImportedPropertyNames = new HashSet<string>();
        }

        /// <summary>Validates this instance.</summary>
        public virtual bool Validate()
        {
            // The base class has no rules, so any entity that does not override this always
            // passes.
            return true;
        }

        /// <summary>Loads the specified node.</summary>
        /// <param name="mappingNode">The mapping node.</param>
        public virtual void Load(YamlMappingNode mappingNode)
        {
            // Derived Load methods call this first, so Node is set even when the node turns out to
            // be null or empty.
            Node = mappingNode;
        }

        /// <summary>
        /// Internal collection to track which properties have been imported.
        /// </summary>
        private HashSet<string> ImportedPropertyNames { get; set; }
    }
}
