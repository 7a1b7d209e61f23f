/*
 * Walks a text list item by item and can copy each item into a build variable. The list comes from
 * expanding variables and expressions, then splitting the result by a separator, with optional
 * text delimiters. GetArrayOfItems builds the list on first use by CanContinue, GetIterationText
 * or MoveNext and keeps it until Initialise clears it. It keeps two parallel arrays: plain values,
 * which go into the variable, and masked values, which are used wherever an item reaches the log.
 * _currentIteration is the shared index into both arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Shared.Extensions;
using Continua.Shared.Variables;
using Continua.Stepping.Common;
using Continua.Stepping.Variables;
using Action = Continua.Stepping.Common.Action;

namespace Continua.Stepping.Actions
{
    [DataContract]
    [PlugIn("Flow Control", "For Each", Order = 2, DefaultInstanceName = "For Each ['${ListOfItems}']", HelpUrlKey = "ForEachActionHelp", HelpUrlResource = "Continua.Stepping.ActionResources", Keywords = "foreach,iterate")]
    [PlugInGroupOrder("Options", 1)]
    public class ForEachAction : Action, IIterable<ISteppingContext>, IConditional<ISteppingContext>, IConditionalMarker, IParent
    {
        /// <summary>
        /// Each entry is expanded, and the entries are joined with "\n" before splitting. With a
        /// Comma separator, entries "a" and "b" become "a\nb", which is one item, because '\n' is
        /// not a separator there.
        /// </summary>
        [DataMember(Order = 1)]
        [PlugInProperty("Settings", "List of Items", Type = PlugInPropertyType.Memo, Order = 1, Expandable = true, Size = 8, IsRequired = true, HoverInformation = "Note that variables with a Checkbox Select prompt type and certain expressions will contain comma-delimited lists of values e.g. \"Item 1\", \"Item 2\" which can be iterated using a Comma separator and Double Quotes delimiters.", Description = "Enter a list of items, variable or expression which will expand to a list of items to iterate.")]
        public string[] ListOfItems { get; set; }

        /// <summary>
        /// When blank, the loop still runs once per item but no variable is set.
        /// </summary>
        [DataMember(Order = 2)]
        [PlugInProperty("Settings", "List Item Variable", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(VariableNameValueOptionsGetter), ValueOptionsGetterBlankSelectionText = "(Ignore list item value)", Order = 2, UseSmallInputBox = true, Description = "Select the name of the build variable to set with the value of the current list item. Expression variables which cannot be modified are not listed.")]
        public string ListItemVariable { get; set; }

        /// <summary>
        /// The separator is split into its characters, and each character splits on its own.
        /// Newline is "\r\n", so '\r' and '\n' each end an item.
        /// </summary>
        [DataMember(Order = 3)]
        [PlugInProperty("Settings", "List Item Separator", Type = PlugInPropertyType.Selection, Group = "Options", Order = 3, UseSmallInputBox = true, Default = "Newline", ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public ListSeparator ListItemSeparator { get; set; }

        /// <summary>
        /// Used for Custom and for any unrecognised separator value. When empty, the separator
        /// falls back to "\r\n".
        /// </summary>
        [DataMember(Order = 4)]
        [PlugInProperty("Settings", "Custom List Item Separator", Type = PlugInPropertyType.Text, Group = "Options", UseSmallInputBox = true, Description = "One or more separator characters.", Order = 4)]
        [VisibilityRule(nameof(ListItemSeparator), PlugInRuleOperator.EqualTo, nameof(ListSeparator.Custom))]
        public string CustomListItemSeparator { get; set; }

        /// <summary>
        /// None, or Custom with blank custom text, uses a plain split with no delimiter handling.
        /// </summary>
        [DataMember(Order = 5)]
        [PlugInProperty("Settings", "Text Delimiters", Type = PlugInPropertyType.Selection, Group = "Options", Order = 5, UseSmallInputBox = true, Default = "None", Description = "Note that delimiters can be escaped in the List of Items by doubling up e.g. \"\". No error will be raised if the delimiters are missing from a list item.", ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public TextDelimiter TextDelimiter { get; set; }

        /// <summary>
        /// The first character is the left delimiter and the second is the right. Characters after
        /// the second are ignored.
        /// </summary>
        [DataMember(Order = 6)]
        [PlugInProperty("Settings", "Custom Text Delimiters", Type = PlugInPropertyType.Text, Group = "Options", UseSmallInputBox = true, Description = "One character for each of left and right delimiters - single character if both are the same.", MaxLength = 2, Order = 6)]
        [VisibilityRule(nameof(TextDelimiter), PlugInRuleOperator.EqualTo, nameof(TextDelimiter.Custom))]
        public string CustomTextDelimiter { get; set; }

        /// <summary>
        /// Only reaches the delimiter-aware split. The plain split never strips delimiters.
        /// </summary>
        [DataMember(Order = 7)]
        [PlugInProperty("Options", "Remove delimiters", Type = PlugInPropertyType.Boolean, Group = "Options", Description = "Removes any delimiters from list item before setting variable.", Order = 7, Default = "True")]
        [VisibilityRule(nameof(ListItemVariable), PlugInRuleOperator.NotEqualTo, "")]
        public bool RemoveDelimiters { get; set; }

        /// <summary>
        /// In the plain split this is string.Trim, so all surrounding whitespace is removed, not
        /// only spaces.
        /// </summary>
        [DataMember(Order = 8)]
        [PlugInProperty("Options", "Trim spaces", Type = PlugInPropertyType.Boolean, Group = "Options", Description = "Removes any spaces from list item before setting variable. Note that spaces outside delimiters are always trimmed.", Order = 8, Default = "True")]
        [VisibilityRule(nameof(ListItemVariable), PlugInRuleOperator.NotEqualTo, "")]
        public bool TrimSpaces { get; set; }

        /// <summary>
        /// Maps to RemoveEmptyEntries, which drops only zero-length entries. In the plain split,
        /// trimming runs after the split, so an entry of spaces survives as "".
        /// </summary>
        [DataMember(Order = 9)]
        [PlugInProperty("Options", "Skip blank entries", Type = PlugInPropertyType.Boolean, Group = "Options", Order = 9, Default = "True")]
        public bool SkipBlankEntries { get; set; }

        [DataMember(Order = 10)]
        public Action FirstChild { get; set; }

        /// <summary>
        /// When false, GetIterationText returns null for every iteration.
        /// </summary>
        [DataMember(Order = 11)]
        [PlugInProperty("Options", "Write the current list item to the build log for each iteration", Type = PlugInPropertyType.Boolean, Group = "Options", Default = "True")]
        public bool LogCurrentListItem { get; set; }

        /// <summary>
        /// Null until GetArrayOfItems runs. It holds the values written to the variable.
        /// </summary>
        private string[] _arrayOfItems;
        /// <summary>
        /// Holds the display form of each item. When nothing was masked, this is the same array
        /// instance as _arrayOfItems.
        /// </summary>
        private string[] _maskedArrayOfItems;
        /// <summary>
        /// Zero-based index of the current item in both arrays.
        /// </summary>
        private int _currentIteration;

        public ForEachAction()
        {
        }

        /// <summary>
        /// Clearing the arrays forces the next access to re-expand ListOfItems from current
        /// variable values.
        /// </summary>
        public override void Initialise()
        {
            _currentIteration = 0;
            _arrayOfItems = null;
            _maskedArrayOfItems = null;
        }

        /// <summary>
        /// Returns false once the index passes the last item, which includes an empty list.
        /// Otherwise it sets the variable, forwards the setter's messages, and returns false if the
        /// set fails. A missing variable is logged and ends the loop. Any other error is rethrown
        /// as a SteppingException.
        /// </summary>
        public bool CanContinue(ISteppingContext context)
        {
            // Declared outside the try so the catch can log it. It stays empty if the failure
            // comes before it is assigned.
            string maskedValue = string.Empty;
            try
            {
                GetArrayOfItems(context);
                // An empty list ends the loop before any variable is set or the masked array is
                // read.
                if (_currentIteration >= _arrayOfItems.Length)
                    return false;

                // Optionally Set Var
                if (string.IsNullOrEmpty(ListItemVariable))
                    return true;

                string value = _arrayOfItems[_currentIteration];
                // The masked array can be shorter than the value array when masking changes how
                // the text splits, for example when a mask contains a separator character. Indexes
                // past its end fall back to asterisks, never to the plain value.
                maskedValue = _maskedArrayOfItems.Length > _currentIteration ? _maskedArrayOfItems[_currentIteration] : "**********";
                // The variable receives the plain value. The masked value is passed alongside it
                // for display.
                var setResult = context.SetBuildVariable(ListItemVariable, value, maskedValue);
                // Setter messages are forwarded whether or not the set succeeded.
                foreach (Message message in setResult.messages)
                    context.SendLogMessage(message);
                if (!setResult.success)
                {
                    // The log shows the masked value, not the plain one.
                    context.SendLogMessage(new Message(MessageStatusType.Error, "Could not set variable '" + ListItemVariable + "' to current list value '" + maskedValue + "'."));
                    return false;
                }

                return true;

            }
            catch (VariableNotFoundException e)
            {
                context.SendLogMessage(new Message(MessageStatusType.Error, "Could not set variable '" + ListItemVariable + "' to current list value '" + maskedValue + "' as variable was not found. Details: " + e.Message));
                return false;
            }
            catch (Exception e)
            {
                // The new exception carries only the message text of the caught one.
                throw new SteppingException("An unexpected error occurred while executing the For Each action. Details: " + e.Message);
            }
        }

        /// <summary>
        /// Returns the masked item for the log, or null when logging is off or the index is past
        /// the end. Errors are returned as text instead of being thrown.
        /// </summary>
        public string GetIterationText(ISteppingContext context)
        {
            try
            {
                if (!LogCurrentListItem)
                    return null;

                GetArrayOfItems(context);
                if (_currentIteration < _arrayOfItems.Length)
                {
                    // An item past the end of the masked list shows as asterisks, as in CanContinue.
                    return _maskedArrayOfItems.Length > _currentIteration ? _maskedArrayOfItems[_currentIteration] : "**********";
                }

                return null;

            }
            catch (Exception e)
            {
                return "Error getting the current iteration value: " + e.Message;
            }
        }

        /// <summary>
        /// The index advances before the check. With 3 items it goes to 1 and 2 returning true,
        /// then to 3 returning false, and CanContinue at index 3 also returns false.
        /// </summary>
        public bool MoveNext(ISteppingContext context)
        {
            try
            {
                _currentIteration++;
                GetArrayOfItems(context);
                if (_currentIteration < _arrayOfItems.Length)
                    return true;

            }
            catch (Exception e)
            {
                throw new SteppingException("An unexpected error occurred while iterating the For Each action. Details: " + e.Message);
            }

            return false;
        }

        /// <summary>
        /// Builds both arrays at most once per Initialise. Failures are logged rather than thrown,
        /// so callers see whatever arrays were assigned before the failure.
        /// </summary>
        private void GetArrayOfItems(ISteppingContext context)
        {
            try
            {
                // When the expansion is empty the masked array stays null, so the expansion runs
                // again on every call.
                if (_arrayOfItems != null && _maskedArrayOfItems != null)
                    return;

                // Assigned first so that an empty expansion or an early failure leaves an empty
                // list, not null.
                _arrayOfItems = new string[0];

                MaskedString[] expandedListItems = context.ExpandStringsWithMask(ListOfItems, "List Of Items");

                string itemsString = string.Join("\n", expandedListItems.Select(s => s.Value));
                if (string.IsNullOrEmpty(itemsString))
                    return;

                // When no entry's masked form differs from its value, the masked text is the plain
                // text and the split below is not repeated.
                bool hasMask = expandedListItems.Any(x => x.Value != x.MaskedValue);
                string maskedItemsString = hasMask ? string.Join("\n", expandedListItems.Select(s => s.MaskedValue)) : itemsString;

                string listItemSeparator;
                switch (ListItemSeparator)
                {
                    case ListSeparator.Comma:
                        listItemSeparator = ",";
                        break;
                    case ListSeparator.Linefeed:
                        listItemSeparator = "\n";
                        break;
                    case ListSeparator.Newline:
                        listItemSeparator = "\r\n";
                        break;
                    case ListSeparator.Tab:
                        listItemSeparator = "\t";
                        break;
                    case ListSeparator.Custom:
                    default:
                        listItemSeparator = CustomListItemSeparator;
                        break;
                }

                // Covers Custom with blank text, and unknown separator values with no custom text.
                if (string.IsNullOrEmpty(listItemSeparator))
                    listItemSeparator = "\r\n";

                var splitOptions = SkipBlankEntries ? StringSplitOptions.RemoveEmptyEntries : StringSplitOptions.None;

                // && binds tighter than ||, so this reads None OR (Custom AND blank custom text).
                if (TextDelimiter == TextDelimiter.None || TextDelimiter == TextDelimiter.Custom && string.IsNullOrEmpty(CustomTextDelimiter))
                {
                    // Splitting "a\r\nb" with the Newline separator and SkipBlankEntries off gives
                    // "a", "", "b", because the empty text between '\r' and '\n' counts as an
                    // item.
                    _arrayOfItems = itemsString.Split(listItemSeparator.ToCharArray(), splitOptions);
                    // The masked text is split separately and can yield a different count, hence
                    // the asterisk fallbacks in the callers.
                    _maskedArrayOfItems = hasMask ? maskedItemsString.Split(listItemSeparator.ToCharArray(), splitOptions) : _arrayOfItems;

                    // When both fields hold the same array, the second loop trims it again, which
                    // leaves the values unchanged.
                    if (TrimSpaces)
                    {
                        for (int i = 0; i < _arrayOfItems.Length; i++)
                            _arrayOfItems[i] = _arrayOfItems[i]?.Trim();
                        for (int i = 0; i < _maskedArrayOfItems.Length; i++)
                            _maskedArrayOfItems[i] = _maskedArrayOfItems[i]?.Trim();
                    }
                }
                else
                {
                    char leftDelimiter;
                    char rightDelimiter;
                    switch (TextDelimiter)
                    {
                        case TextDelimiter.DoubleQuotes: 
                            leftDelimiter = '"'; 
                            rightDelimiter = '"';
                            break;
                        case TextDelimiter.SingleQuotes: 
                            leftDelimiter = '\''; 
                            rightDelimiter = '\'';
                            break;
                        default: 
                            // Reached for Custom with non-blank text and for any other delimiter
                            // value. With no custom text, the list stays empty.
                            if (string.IsNullOrEmpty(CustomTextDelimiter))
                                return;

                            var chars = CustomTextDelimiter.ToCharArray();
                            if (chars.Length < 1)
                                return;

                            leftDelimiter = chars[0];
                            // "[]" gives '[' and ']'. "|" gives '|' on both sides.
                            rightDelimiter = chars.Length > 1 ? chars[1] : leftDelimiter;
                            break;
                    }

                    // The same arguments go to both the plain and the masked split, so the two
                    // arrays are produced by identical rules.
                    _arrayOfItems = itemsString.SplitWithDelimiters(listItemSeparator.ToCharArray(), leftDelimiter, rightDelimiter, splitOptions, RemoveDelimiters, TrimSpaces).ToArray();

                    _maskedArrayOfItems = hasMask ? maskedItemsString.SplitWithDelimiters(listItemSeparator.ToCharArray(), leftDelimiter, rightDelimiter, splitOptions, RemoveDelimiters, TrimSpaces).ToArray() : _arrayOfItems;
                }
            }
            catch (Exception e)
            {
                // Errors are only logged, so iteration continues with the arrays as they stand.
                context.SendLogMessage(new Message(MessageStatusType.Error, "An error occurred while getting a list of items to iterate. " + e.Message));
            }
        }

        public void LogStartMessages(ISteppingContext context) { }

        public bool ControlsExecution => false;
    }
}
