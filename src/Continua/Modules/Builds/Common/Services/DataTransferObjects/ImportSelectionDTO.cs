using System.Collections.Generic;
using System.Runtime.Serialization;
using Continua.DTO;
using Continua.Modules.Builds.Common.Enums;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    [DataContract]
    public class ImportSelectionDTO : DataTransferObject
    {
        /// <summary>
        /// Defaults to SkipContinueAndFail so an unset choice still has a defined policy. The
        /// entity lists stay null until filled.
        /// </summary>
        public ImportSelectionDTO()
        {
            CompletedSteps = new List<int>();
            ActionOnValidationError = ActionOnImportValidationError.SkipContinueAndFail;
        }

        /// <summary>
        /// Keep track of what steps are completed so invalidation/refresh on number of scenario's
        /// </summary>
        [DataMember(Order = 1)]
        public List<int> CompletedSteps { get; set; }

        [DataMember(Order = 2)]
        public string FileName { get; set; }

        /// <summary>
        /// Import returns details of the project and configurations
        /// Set the name and slug for import action always.
        /// </summary>
        [DataMember(Order = 3)]
        public ImportProjectDetailsDTO ProjectDetails { get; set; }

        /// <summary>
        /// Returns a list of configurations available in the import
        /// Set name and scope choices for each import as appropriate
        /// </summary>
        [DataMember(Order = 4)]
        public IList<ImportEntitySelectionDTO> Configurations { get; set; }

        [DataMember(Order = 5)]
        public IList<ImportEntitySelectionDTO> Repositories { get; set; }

        [DataMember(Order = 6)]
        public IList<ImportEntitySelectionDTO> Variables { get; set; }

        [DataMember(Order = 7)]
        public IList<ImportEntitySelectionDTO> SharedResources { get; set; }

        [DataMember(Order = 8)]
        public IList<ImportEntitySelectionDTO> IssueConnectors { get; set; }

        /// <summary>
        /// Order 9 is unused; new members should not reuse it without care for stored data.
        /// </summary>
        [DataMember(Order = 10)]
        public ActionOnImportValidationError ActionOnValidationError { get; set; }

        /// <summary>
        /// Not supported via UI currently but maintains this element to preserve when the selected import has encryption
        /// of sensitive values and they should be ignored (once encryption/decryption capability is added) and
        /// how the data can be used.
        /// </summary>
        [DataMember(Order = 11)]
        public EncryptionDetailsDTO EncryptionDetails { get; set; }
    }
}
