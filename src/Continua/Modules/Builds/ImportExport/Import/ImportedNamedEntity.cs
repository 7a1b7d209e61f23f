using System.Text.RegularExpressions;

namespace Continua.Modules.Builds.ImportExport.Import
{
    /// <summary>
    /// Named import entity
    /// </summary>
    public class ImportedNamedEntity : ImportedEntity
    {
        /// <summary>Initializes a new instance of the <see cref="ImportedNamedEntity"/> class.</summary>
        public ImportedNamedEntity()
        {
        }

        /// <summary>Validates this instance.</summary>
        public override bool Validate()
        {
            // A missing name only adds a message and still returns true, so callers must check
            // ValidationMessages.
            if (string.IsNullOrWhiteSpace(Name))
            {
                ValidationMessages.Add("Name of " + GetType().Name + " is missing or empty");
            }

            return true;
        }

        /// <summary>Gets or sets the name.</summary>
        public string Name { get; set; }

        /// <summary>
        /// Matches an encrypted sensitive value surrounded by _ʘʘ_ markers (eg _ʘʘ_encrypted value_ʘʘ_)
        /// </summary>
        protected static Regex EncryptedValueRegex = new Regex("_ʘʘ_(.*)_ʘʘ_", RegexOptions.Compiled);
    }
}
