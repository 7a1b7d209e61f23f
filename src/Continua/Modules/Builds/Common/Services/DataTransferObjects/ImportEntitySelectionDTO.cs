using System;
using System.Runtime.Serialization;
using System.Web.Script.Serialization;
using Continua.DTO;
using Continua.Variables.Common;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    /// <summary>
    /// Order 6 and 14 are unused; leave them free or pick numbers above 20.
    /// </summary>
    [DataContract]
    public class ImportEntitySelectionDTO : DataTransferObject
    {
        /// <summary>
        /// Name of the existing entity.
        /// </summary>
        [DataMember(Order = 1)]
        public string Name { get; set; }

        /// <summary>
        /// Identifier for entity in the ImportData.
        /// </summary>
        [DataMember(Order = 2)]
        public Guid ImportId { get; set; }

        /// <summary>
        /// The id of any existing entity in the platform that is an identical match to the import.
        /// </summary>
        [DataMember(Order = 3)]
        public Guid? MatchingId { get; set; }

        /// <summary>
        /// The scope the item is imported as.
        /// </summary>
        [ScriptIgnore]
        public ScopeType ImportScope { get; set; }

        /// <summary>
        /// The scope the item is imported as (in string form, for ajax binding json serialize).
        /// </summary>
        [DataMember(Order = 4)]
        public string ImportScopeString
        {
            // Setting it parses the name without regard to case. Null, an empty string or an
            // unknown name falls back to ScopeType.Global without any error, so a typo turns into
            // Global scope.
            get => ImportScope.ToString();
            set => ImportScope = Enum.TryParse(value, true, out ScopeType outValue) ? outValue : ScopeType.Global;
        }

        /// <summary>
        /// The scope the item will be imported as if overwriting an existing item
        /// </summary>
        [ScriptIgnore]
        public ScopeType ExistingScope { get; set; }

        /// <summary>
        /// The scope the item will be imported as if overwriting an existing item
        /// </summary>
        [DataMember(Order = 5)]
        public string ExistingScopeString
        {
            // Same parsing and the same Global fallback as ImportScopeString.
            get => ExistingScope.ToString();
            set => ExistingScope = Enum.TryParse(value, true, out ScopeType outValue) ? outValue : ScopeType.Global;
        }

        /// <summary>
        /// Name action item is imported as
        /// </summary>
        [DataMember(Order = 7)]
        public string NewName { get; set; }

        /// <summary>
        /// If existing item match by id then overwrite
        /// </summary>
        [DataMember(Order = 8)]
        public bool OverwriteExisting { get; set; }

        /// <summary>
        /// If existing item match by name then overwrite
        /// </summary>
        [DataMember(Order = 9)]
        public bool OverwriteExistingName { get; set; }

        /// <summary>
        /// Item has been selected to be imported
        /// </summary>
        [DataMember(Order = 10)]
        public bool Selected { get; set; }

        /// <summary>
        /// The parent configuration name for variables, respositories etc imports.
        /// </summary>
        [DataMember(Order = 11)]
        public string ParentName { get; set; }

        /// <summary>
        /// Set by validation; ValidationMessage explains a false value.
        /// </summary>
        [DataMember(Order = 12)]
        public bool IsValid { get; set; }

        [DataMember(Order = 13)]
        public string ValidationMessage { get; set; }

        /// <summary>
        /// The scope of the item once it has been imported (if scope to be changed)
        /// </summary>
        [DataMember(Order = 15)]
        public ScopeType NewScope { get; set; }

        /// <summary>
        /// Import post promotion has project slug match on item (only for config and variable scope types)
        /// </summary>
        [DataMember(Order = 16)]
        public bool DestinationProjectMatch { get; set; }

        [DataMember(Order = 17)]
        public bool SelectedConfigurationMatch { get; set; }

        [DataMember(Order = 18)]
        public bool ExistingConfigurationMatch { get; set; }

        [DataMember(Order = 19)]
        public bool CanOverwrite { get; set; }

        [DataMember(Order = 20)]
        public bool CanCreate { get; set; }
    }
}
