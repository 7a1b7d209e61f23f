/*
 * Choices for the text logged about a directory; Nothing carries an empty description.
 */
using System.ComponentModel;

namespace Continua.Stepping.Actions
{
    public enum DirectoryLogTextOption
    {
        [Description("")]
        Nothing,

        DirectoryName,

        DirectoryPath
    }
}
