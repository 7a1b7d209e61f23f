/*
 * Builds the HTML of one form field into the caller's StringBuilder: a label, then a control
 * chosen by the property's type, then the description if there is one. With RenderStyle.TableRows
 * these parts go in two cells of a table row; with any other style they go in a div. The same
 * value goes to every kind of control, so one posted field name serves all property types.
 */
using System;
using System.Linq;
using System.Text;
using System.Web;
using Continua.API.PlugIns;

namespace Continua.Web.PlugIn
{
    /// <summary>
    /// Writes the form control of one plug-in property or variable prompt. Controls are named
    /// "Variables[name]", as the queue and promote actions read them back.
    /// </summary>
    public class PropertyRenderer
    {
        /// <summary>
        /// Written as the first value of every multiple-selection field, ahead of the values of the
        /// ticked options, so whatever reads the form gets this marker as well as the Ids.
        /// </summary>
        public const string CheckBoxListMarker = "__☼CheckBoxList☺Marker☼__";

        public PropertyRenderer(TimeZoneOffsetInfo timeZoneOffsetInfo)
        {
            // Render itself never reads this offset; it is kept for derived models such as
            // PlugInPropertyRenderer.
            TimeZoneOffsetInfo = timeZoneOffsetInfo;
        }

        public TimeZoneOffsetInfo TimeZoneOffsetInfo { get; }

        /// <summary>
        /// The name is expected HTML-attribute encoded. A protected value is not written out.
        /// </summary>
        public void Render(StringBuilder builder, RenderStyle style, PlugInPropertyDescription property, string name, string value, string defaultValue, bool isProtected, bool enabled)
        {
            var fieldName = "Variables[" + name + "]";
            // A null value falls back to the default, then to empty, so the comparisons and the
            // Split below never see null. An empty value is kept and does not fall back to the
            // default.
            var current = value ?? defaultValue ?? string.Empty;
            var disabled = enabled ? string.Empty : " disabled=\"disabled\"";
            var label = HttpUtility.HtmlEncode(property.Name);

            builder.Append(style == RenderStyle.TableRows ? "<tr><td>" : "<div class=\"field\">");
            // The for attribute holds the field name, and none of the controls written below has
            // an id attribute.
            builder.AppendFormat("<label for=\"{0}\">{1}</label>", fieldName, label);
            builder.Append(style == RenderStyle.TableRows ? "</td><td>" : " ");

            // With no options, a selection renders as an empty select, and a radio or multiple
            // selection renders no inputs at all.
            var options = property.ValueOptions ?? new PlugInPropertyValueOption[0];
            switch (property.Type)
            {
                case PlugInPropertyType.Memo:
                    builder.AppendFormat("<textarea name=\"{0}\"{1}>{2}</textarea>", fieldName, disabled, isProtected ? string.Empty : HttpUtility.HtmlEncode(current));
                    break;
                case PlugInPropertyType.Boolean:
                    // Anything bool.TryParse rejects, such as an empty string or "yes", leaves the
                    // box unticked. A ticked box posts "True", and an unticked one posts nothing.
                    bool.TryParse(current, out var isChecked);
                    builder.AppendFormat("<input type=\"checkbox\" name=\"{0}\" value=\"True\"{1}{2} />", fieldName, isChecked ? " checked=\"checked\"" : string.Empty, disabled);
                    break;
                case PlugInPropertyType.Selection:
                    builder.AppendFormat("<select name=\"{0}\"{1}>", fieldName, disabled);
                    foreach (var option in options)
                    {
                        // Ids are compared ordinally and case-sensitively, so a value of "debug"
                        // does not select the option "Debug".
                        builder.AppendFormat("<option value=\"{0}\"{1}>{2}</option>", HttpUtility.HtmlAttributeEncode(option.Id), option.Id == current ? " selected=\"selected\"" : string.Empty, HttpUtility.HtmlEncode(option.DisplayName));
                    }
                    builder.Append("</select>");
                    break;
                case PlugInPropertyType.RadioButtonSelection:
                    foreach (var option in options)
                    {
                        builder.AppendFormat("<label><input type=\"radio\" name=\"{0}\" value=\"{1}\"{2}{3} /> {4}</label>", fieldName, HttpUtility.HtmlAttributeEncode(option.Id), option.Id == current ? " checked=\"checked\"" : string.Empty, disabled, HttpUtility.HtmlEncode(option.DisplayName));
                    }
                    break;
                case PlugInPropertyType.MultipleSelection:
                    // The marker makes the field post even with nothing ticked. The value is the
                    // quoted CSV the queue action stores, e.g. "a","b".
                    var selected = current.Split(',').Select(x => x.Trim().Trim('"').Replace("\"\"", "\"")).ToList();
                    builder.AppendFormat("<input type=\"hidden\" name=\"{0}\" value=\"{1}\" />", fieldName, CheckBoxListMarker);
                    foreach (var option in options)
                    {
                        builder.AppendFormat("<label><input type=\"checkbox\" name=\"{0}\" value=\"{1}\"{2}{3} /> {4}</label>", fieldName, HttpUtility.HtmlAttributeEncode(option.Id), selected.Contains(option.Id) ? " checked=\"checked\"" : string.Empty, disabled, HttpUtility.HtmlEncode(option.DisplayName));
                    }
                    break;
                case PlugInPropertyType.Hidden:
                    builder.AppendFormat("<input type=\"hidden\" name=\"{0}\" value=\"{1}\" />", fieldName, HttpUtility.HtmlAttributeEncode(current));
                    break;
                default:
                    // This covers Text, Password and any other type not listed above. A protected
                    // value always gets a password box.
                    var type = isProtected || property.Type == PlugInPropertyType.Password ? "password" : "text";
                    builder.AppendFormat("<input type=\"{0}\" name=\"{1}\" value=\"{2}\"{3} />", type, fieldName, isProtected ? string.Empty : HttpUtility.HtmlAttributeEncode(current), disabled);
                    break;
            }

            if (!string.IsNullOrEmpty(property.Description))
            {
                builder.AppendFormat("<span class=\"description\">{0}</span>", HttpUtility.HtmlEncode(property.Description));
            }

            // This closes the wrapper opened at the start, using the same style test.
            builder.Append(style == RenderStyle.TableRows ? "</td></tr>" : "</div>");
        }
    }
}
