/*
 * Serializable suggestion record. The constructor turns a SuggestionType into a short type code
 * and stores the value, hint, description and flags. These are serialized in the order set by
 * their DataMember attributes.
 */
using System.Runtime.Serialization;

namespace Continua.Stepping.Common
{
    [DataContract]
    public class Suggestion
    {
        public Suggestion(SuggestionType type, string value, bool hasMoreMembers, string hint = "", string description = "", bool hasParameters = false)
        {
            _suggestionType = type;

            string returnType = string.Empty;
            // Each listed type maps to a fixed code; any other enum value leaves Type as an empty
            // string.
            switch (type)
            {
                case SuggestionType.Object:
                    returnType = "obj";
                    break;
                case SuggestionType.Value:
                    returnType = "val";
                    break;
                case SuggestionType.Fill:
                    returnType = "fil";
                    break;
                case SuggestionType.Directory:
                    returnType = "dir";
                    break;
                case SuggestionType.Namespace:
                    returnType = "ns";
                    break;
                case SuggestionType.Variable:
                    returnType = "var";
                    break;
                case SuggestionType.Function:
                    returnType = "fnc";
                    break;
                case SuggestionType.Collection:
                    returnType = "col";
                    break;
            }

            Type = returnType;

            // Hint is stored as passed, so a null hint stays null, while a null description
            // becomes an empty string.
            Hint = hint;

            Description = description ?? "";
            Value = value;

            HasMoreMembers = hasMoreMembers;
            HasParameters = hasParameters;
        }

        [DataMember(Order = 1)]
        public string Type { get; set; }

        [DataMember(Order = 2)]
        public string Value { get; set; }

        [DataMember(Order = 3)]
        public string Hint { get; set; }

        [DataMember(Order = 4)]
        public bool HasMoreMembers { get; set; }

        [DataMember(Order = 5)]
        public string Description { get; set; }

        [DataMember(Order = 6)]
        public bool HasParameters { get; set; }

        /// <summary>
        /// Parameterless constructor for serializers; it leaves every property null or false.
        /// </summary>
        public Suggestion()
        {
        }

        public SuggestionType GetSuggestionType()
        {
            return _suggestionType;
        }

        /// <summary>
        /// Not a data member, so only the main constructor sets it; instances built by the
        /// parameterless constructor report the enum's default.
        /// </summary>
        private readonly SuggestionType _suggestionType;
    }
}
