/*
 * Reads the password rule minimums, each optional with a default. With nothing set, a password
 * needs at least 6 characters, 1 digit, 1 uppercase and 1 lowercase letter, and no special
 * characters.
 */
using System.Configuration;

namespace Continua.Shared.Configuration
{
    public class PasswordPolicyConfigurationElement : ConfigurationElement
    {
        /// <summary>
        /// The attribute is spelled minlength in lowercase, unlike the camel-case names below, and
        /// names are matched by exact case.
        /// </summary>
        [ConfigurationProperty("minlength", IsRequired = false, DefaultValue = 6)]
        public int MinLength => (int)this["minlength"];

        [ConfigurationProperty("minNumOfDigits", IsRequired = false, DefaultValue = 1)]
        public int MinNumOfDigits => (int)this["minNumOfDigits"];

        [ConfigurationProperty("minNumOfUppercaseLetters", IsRequired = false, DefaultValue = 1)]
        public int MinNumOfUppercaseLetters => (int)this["minNumOfUppercaseLetters"];

        [ConfigurationProperty("minNumOfLowercaseLetters", IsRequired = false, DefaultValue = 1)]
        public int MinNumOfLowercaseLetters => (int)this["minNumOfLowercaseLetters"];

        [ConfigurationProperty("minNumOfSpecialCharacters", IsRequired = false, DefaultValue = 0)]
        public int MinNumOfSpecialCharacters => (int)this["minNumOfSpecialCharacters"];
    }
}
