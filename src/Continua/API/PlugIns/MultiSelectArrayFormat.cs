/*
 * Enumerates seven array formats for multi-select values, with None as the last member.
 */
namespace Continua.API.PlugIns
{
    /// <summary>
    /// Multiselect array format
    /// </summary>
    public enum MultiSelectArrayFormat
    {
        CommaDelimited,
        NewlineDelimited,
        Json,
        Standard,
        Indexed,
        Delimited,
        None,
    }
}
