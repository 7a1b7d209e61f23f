/*
 * Pairs a member name with its MemberTypes value and the text to suggest for it. SuggestionText
 * falls back to the name when the given text is null or empty, which is the default.
 */
using System;

namespace Continua.Shared.Descriptors
{
    public class MemberDescription : IMemberDescription
    {
        private readonly string _suggestionText;

        public MemberDescription(string memberName, MemberTypes memberType, string suggestionText = "")
        {
            Name = memberName;
            Type = memberType;
            _suggestionText = suggestionText;
        }

        public string SuggestionText
        {
            get
            {
                if (!string.IsNullOrEmpty(_suggestionText))
                {
                    return _suggestionText;
                }
                return Name;
            }
        }

        public MemberTypes Type { get; }

        public string Name { get; }
    }
}
