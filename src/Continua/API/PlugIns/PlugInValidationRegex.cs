namespace Continua.API.PlugIns
{
    /// <summary>
    /// A class that contains the regular expressions (as well as the error message that should be used along with them) for
    /// plugin property validation rules.
    /// </summary>
    public static class PlugInValidationRegex
    {
        /// <summary>
        /// In .NET, \w also matches underscore and Unicode letters, so "my_key-2" passes here.
        /// </summary>
        public const string AlphaNumeric = @"^[\w\d\-]+$"; // can include characters + numbers + hyphens
        public const string Slug = @"^[\w\d][\w\d\-]*$"; // must start with character or number and can contain hyphens
        /// <summary>
        /// \s admits tabs and line breaks as well as spaces.
        /// </summary>
        public const string NameWithSpaces = @"^[\w\d][\w\d\s\{\-\}\.\(\)]*$"; // can contain spaces but adds '-' '_' '.' '(' ')' '{' '}' as valid
        /// <summary>
        /// The * quantifier lets an empty string pass.
        /// </summary>
        public const string Path = @"^[^<>?]*$"; // excludes '<', '>', '?'
        /// <summary>
        /// The greedy server part may hold colons; "a:b:80" passes, with the port taken after the
        /// last colon.
        /// </summary>
        public const string ServerAndPort = @"^[^<>?]+:[\d]+$"; //matches [servername]:[port], excludes <, >, ?
        public const string PropertyName = @"^[\w\d\{\-\}\.\(\)]+$"; //Matches property names made of alphanumeric characters and [_-.(){}].
        /// <summary>
        /// Leading zeros and "0" fail, and there is no upper bound, so a passing value can still
        /// overflow an int.
        /// </summary>
        public const string PositiveInteger = @"^[1-9][0-9]*$"; // can contain any positive integer
        public const string PositiveIntegerOr0 = @"^[0-9]+$"; // can contain any positive integer or 0
        /// <summary>
        /// "01" through "09" pass as well as "1" through "9".
        /// </summary>
        public const string DayOfMonth = @"^(0?[1-9]|[12]\d|3[01])$"; // day of month must be between 1 and 31
        /// <summary>
        /// "/" alone passes, and so does "/a/b/". "//" fails because each segment needs at least
        /// one character before its slash.
        /// </summary>
        public const string StartEndWithSlash = @"^/(.+/)*$"; // start and end variable must begin and end with '/'
        /// <summary>
        /// Each message starts with a space because it is appended after the property's name.
        /// </summary>
        public const string AlphaNumericMessage = " can only contain alphanumeric characters without spaces.";
        public const string SlugMessage =  " must start with a letter, number or underscore and can only contain letters, numbers, underscores, hyphens.";
        public const string NameWithSpacesMessage = " must start with a letter, number or underscore and can only contain alphanumeric characters with spaces and the following special characters: {}-_().";
        public const string PathMessage = " cannot contain >, < or ?.";
        public const string ServerAndPortMessage = " must be in the following format: [server name]:[port].";
        public const string PropertyNameMessage = " can only contain alphanumeric characters and the following special characters: {}-_().";
        public const string PositiveIntegerMessage = " must be a positive integer.";
        public const string PositiveIntegerOr0Message = " must be an integer greater than or equal to 0.";
        public const string DayOfMonthMessage = " must be an integer between 1 and 31.";
        public const string StartEndWithSlashMessage = " must start and end with a '/'";
    }
}
