/*
 * Enumerates the kinds of plug-in property. Most members carry ValidElementTypes, listing the
 * element type names that kind accepts; TimeSpan, Hidden, NameValuePairSelection,
 * NameValuePairList and ChoiceList carry none. PluginValidation gives the two name-value-pair
 * kinds per-pair handling.
 */
namespace Continua.API.PlugIns
{
    /// <summary>
    /// Plug In Property Types
    /// </summary>
    public enum PlugInPropertyType
    {
        [ValidElementTypes( "Text" )]
        Text,
        [ValidElementTypes( "Text" )]
        Memo,
        [ValidElementTypes( "Text", "Password" )]
        Password,
        [ValidElementTypes( "Text", "Numeric" )]
        Numeric,
        [ValidElementTypes( "DateTime", "Text" )]
        DateTime,
        TimeSpan,
        [ValidElementTypes( "Date", "Text" )]
        Date,
        [ValidElementTypes( "Time", "Text" )]
        Time,
        [ValidElementTypes( "Numeric", "Text" )]
        Selection,
        [ValidElementTypes( "Text" )]
        MultipleSelection,
        [ValidElementTypes( "Text" )]
        Boolean,
        Hidden,
        NameValuePairSelection,
        NameValuePairList,
        [ValidElementTypes( "Numeric", "Text" )]
        RadioButtonSelection,
        ChoiceList
    }
}
