/*
 * Choices for the text logged about a file; Nothing carries an empty description.
 */
using System.ComponentModel;

namespace Continua.Stepping.Actions
{
    public enum LogTextOption
    {
        [Description("")]
        Nothing,

        FileName,

        FilePath
    }
}
