namespace Continua.API.PlugIns
{
    /// <summary>
    /// Plug In Property Types
    /// </summary>
    public enum PlugInPropertyType
    {
        /// <summary>
        /// The attributes list which element types may back each property type.
        /// </summary>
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
        /// <summary>
        /// TimeSpan, Hidden and the pair types have no attribute, so their list of allowed element
        /// types is undefined here.
        /// </summary>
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
        /// <summary>
        /// Values of both pair types may be a JSON array of key-value pairs, and validation then
        /// checks each value separately.
        /// </summary>
        NameValuePairSelection,
        NameValuePairList,
        [ValidElementTypes( "Numeric", "Text" )]
        RadioButtonSelection,
        ChoiceList,

        /// <summary>
        /// Other names callers give these types; each means the type it is set to.
        /// </summary>
        String = Text,
        Normal = Text,
        TextBox = Text,
        SingleLine = Text,
        SingleLineText = Text,
        SingleLineString = Text,
        ExpressionString = Text,
        Path = Text,
        FilePath = Text,
        FileTextbox = Text,
        ExpressionPath = Text,
        StringArray = Memo,
        StringList = Memo,
        Strings = Memo,
        Lines = Memo,
        MultiLine = Memo,
        MultiLineString = Memo,
        MultilineString = Memo,
        MultiLineText = Memo,
        MultilineText = Memo,
        StringMultiLine = Memo,
        CommandArray = Memo,
        FilePattern = Memo,
        FileNames = Memo,
        List = Memo,
        Protected = Password,
        Integer = Numeric,
        Int = Numeric,
        Number = Numeric,
        DateAndTime = DateTime,
        Enum = Selection,
        Enumeration = Selection,
        PlugInEnum = Selection,
        EnumList = Selection,
        EnumSelectBox = Selection,
        DropDown = Selection,
        Dropdown = Selection,
        Select = Selection,
        Choice = Selection,
        PickOne = Selection,
        Combo = Selection,
        ComboBox = Selection,
        ComboList = Selection,
        COGSelect = Selection,
        ValueList = Selection,
        ValueOptions = Selection,
        CustomValueOptions = Selection,
        FixedValues = Selection,
        Predefined = Selection,
        ConditionalStringBySelection = Selection,
        EnumArray = MultipleSelection,
        Bool = Boolean,
        CheckBox = Boolean,
        Checkbox = Boolean,
        Check = Boolean,
        YesNo = Boolean,
        TrueFalse = Boolean,
        Flag = Boolean,
        RadioButtonList = RadioButtonSelection,
    }
}
