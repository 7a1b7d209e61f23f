/*
 * Extension and static helpers that views of the builds area call to turn build, repository,
 * configuration and variable data into HTML fragments, CSS class names and display strings. Some
 * methods return markup wrapped in HtmlString, which views emit unescaped, and others return plain
 * strings. GetBuildMessageBody marks its results with the "#HTML:" prefix and hands multi-line
 * messages to GenerateExtraLines. The quiet-period test is shared by the CSS class, title and
 * message body methods, and the time helpers convert stored UTC values with a TimeZoneOffsetInfo
 * before formatting. The only static state is two constants and two read-only regular expressions.
 */
using Continua.API.PlugIns;
using Continua.Common;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Extensions;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.Utils;
using Continua.Variables.Common.DataTransferObjects;
using Continua.Web.PlugIn;
using Continua.Web.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Configuration;
using System.Web.Mvc;
using System.Web.Mvc.Html;
using System.Xml.XPath;

namespace Continua.Web.Builds
{
    public static class Helpers
    {
        /// <summary>
        /// Marks a message string as already being HTML. GetBuildMessageBody strips it from
        /// incoming status and action messages so it does not land mid-body, and it puts it at the
        /// front of both strings it returns.
        /// </summary>
        private const string HtmlStringIdentifier = "#HTML:";

        private const string _linkPattern = @"((www\.|(http|https|ftp|news|file)+\:\/\/)[&#95;.a-z0-9-]+\.[a-z0-9\/&#95;:@=.+?,##%&~-]*[^.|\'|\# |!|\(|?|,| |>|<|;|\)])";

        /// <summary>
        /// Builds links grouped by project, ordered by the default comparer of the project key.
        /// Each project link is followed by ": " and comma-separated links to that project's
        /// configurations, which keep their input order. Groups are joined by " - ". Example:
        /// configurations A and B in project P and C in Q give "P: A, B - Q: C". Names are
        /// HTML-encoded and URLs come from url.Action with the project slug. An empty
        /// Configurations list gives an empty string.
        /// </summary>
        public static HtmlString UsedBy(this RepositoryDTO repository, UrlHelper url)
        {
            StringBuilder sb = new StringBuilder();
            var groupedList = repository.Configurations.GroupBy(x => x.Project).OrderBy(x => x.Key);
            bool firstGroup = true;
            foreach (var group in groupedList)
            {
                // The separator goes before every group except the first, so the output never
                // starts or ends with " - "; the configuration loop below uses the same pattern
                // for ", ".
                if (!firstGroup)
                {
                    sb.Append(" - ");
                }

                firstGroup = false;
                sb.AppendFormat("<a href=\"{0}\">{1}</a>: ",
                    url.Action("index", "projects", new { project = group.Key.Slug }),
                    HttpUtility.HtmlEncode(group.Key.Name));

                bool firstConfigInGroup = true;
                foreach (var configurationDTO in group)
                {
                    if (!firstConfigInGroup)
                    {
                        sb.Append(", ");
                    }

                    firstConfigInGroup = false;
                    sb.AppendFormat("<a href=\"{0}\">{1}</a>",
                        url.Action("view", "configurations", new { project = group.Key.Slug, config = configurationDTO.Name }),
                        HttpUtility.HtmlEncode(configurationDTO.Name));
                }
            }

            return new HtmlString(sb.ToString());
        }

        /// <summary>
        /// Produces the same markup as the RepositoryDTO overload, but for a shared resource. A
        /// null Configurations list yields an empty string instead of an exception.
        /// </summary>
        public static HtmlString UsedBy(this SharedResourceDTO sharedResource, UrlHelper url)
        {
            StringBuilder sb = new StringBuilder();
            if (sharedResource.Configurations != null)
            {
                var groupedList = sharedResource.Configurations.GroupBy(x => x.Project).OrderBy(x => x.Key);
                bool firstGroup = true;
                foreach (var group in groupedList)
                {
                    if (!firstGroup)
                    {
                        sb.Append(" - ");
                    }

                    firstGroup = false;
                    sb.AppendFormat("<a href=\"{0}\">{1}</a>: ",
                        url.Action("index", "projects", new { project = group.Key.Slug }),
                        HttpUtility.HtmlEncode(group.Key.Name));

                    bool firstConfigInGroup = true;
                    foreach (var entityWithProjectDTO in group)
                    {
                        if (!firstConfigInGroup)
                        {
                            sb.Append(", ");
                        }

                        firstConfigInGroup = false;
                        sb.AppendFormat("<a href=\"{0}\">{1}</a>",
                            url.Action("view", "configurations", new { project = group.Key.Slug, config = entityWithProjectDTO.Name }),
                            HttpUtility.HtmlEncode(entityWithProjectDTO.Name));
                    }
                }
            }

            return new HtmlString(sb.ToString());
        }

        /// <summary>
        /// Describes where a repository is defined. With neither a project nor a configuration it
        /// gives the plain word "Global". With only a project it gives a link to the project
        /// followed by ": ". Otherwise it gives a link to the configuration page, addressed by
        /// project slug and configuration name.
        /// </summary>
        public static HtmlString RepoOwner(this RepositoryDTO repository, UrlHelper url)
        {
            StringBuilder sb = new StringBuilder();
            if (repository.Project == null && repository.Configuration == null)
            {
                sb.Append("Global");
            }
            else if (repository.Project != null && repository.Configuration == null)
            {
                sb.AppendFormat("<a href=\"{0}\">{1}</a>: ",
                    url.Action("index", "projects", new { project = repository.Project.Slug }),
                    HttpUtility.HtmlEncode(repository.Project.Name));
            }
            else
            {
                sb.AppendFormat("<a href=\"{0}\">{1}</a>",
                    url.Action("view", "configurations", new { project = repository.Project.Slug, config = repository.Configuration.Name }),
                    HttpUtility.HtmlEncode(repository.Configuration.Name));
            }

            return new HtmlString(sb.ToString());
        }

        public static string GetBuildCssClass(this HtmlHelper helper, BuildDTO build)
        {
            // QuietPeriodExpiry is compared with DateTime.UtcNow, so it is treated as a UTC time.
            // Before the switch is consulted, a pending or waiting build still inside its quiet
            // period is reported as queued.
            if (build.QuietPeriodExpiry.HasValue &&
                DateTime.UtcNow < build.QuietPeriodExpiry.Value)
                if (build.State == BuildState.Pending || build.State == BuildState.WaitingForPromotion || build.State == BuildState.WaitingForQuietPeriod)
                    return "notificationQueued";

            switch (build.State)
            {
                case BuildState.BuildError:
                    return "notificationError";
                case BuildState.BuildFailed:
                case BuildState.ExecutionDidNotComplete:
                    return "notificationError";
                case BuildState.Pending:
                case BuildState.BuildStarting:
                case BuildState.Staging:
                case BuildState.Scheduled:
                // Finished maps to the queued class, not to success. Only ExecutedSuccessfully and
                // BuildCompleted give "notificationSuccess", and any state not listed falls to
                // "notificationUnknown".
                case BuildState.Finished:
                case BuildState.BuildingPreview:
                case BuildState.WaitingForQuietPeriod:
                case BuildState.WaitingForPromotion:
                    return "notificationQueued";
                case BuildState.StageExecuting:
                case BuildState.Finishing:
                case BuildState.Promoting:
                    return "notificationExecuting";
                case BuildState.Promoted:
                    return "notificationPendingPromotion";
                case BuildState.ExecutedSuccessfully:
                case BuildState.BuildCompleted:
                    return "notificationSuccess";
                case BuildState.BuildStoppedByUser:
                case BuildState.CancelComplete:
                case BuildState.CancelFailed:
                    return "notificationStopped";
                default:
                    return "notificationUnknown";
            }
        }

        /// <summary>
        /// Matches every non-word character. GetActionIconName uses it to turn an action type into
        /// an icon file name, e.g. "Run Tests.v2" becomes "run_tests_v2.png".
        /// </summary>
        static readonly Regex _actionIconRegex = new Regex(@"\W");
        private static string GetActionIconName(string value)
        {
            value = _actionIconRegex.Replace(value, "_");
            return value.ToLower() + ".png";
        }

        /// <summary>
        /// Gives the tooltip text "In Quiet Period" only while InQuietPeriod holds, and an empty
        /// string otherwise.
        /// </summary>
        public static string GetBuildStatusTitle(this HtmlHelper helper, BuildDTO build)
        {
            if (!InQuietPeriod(build))
                return string.Empty;
            return "In Quiet Period";
        }

        /// <summary>
        /// True only while an expiry is set, is still in the future in UTC, and the build is
        /// Pending or WaitingForQuietPeriod. Unlike the check in GetBuildCssClass,
        /// WaitingForPromotion does not count here.
        /// </summary>
        private static bool InQuietPeriod(BuildDTO build)
        {
            if (build.QuietPeriodExpiry.HasValue)
                if (DateTime.UtcNow < build.QuietPeriodExpiry.Value)
                    return (build.State == BuildState.Pending || build.State == BuildState.WaitingForQuietPeriod);

            return false;
        }

        /// <summary>
        /// Builds the HTML status text for a build; the returned string always starts with
        /// "#HTML:". The out value extraLines receives any message lines from the fourth onward,
        /// prefixed with the marker, or stays empty. In the quiet period the body shows the
        /// client-time expiry and an end-quiet-period link. Otherwise it shows the first line of
        /// the build message, the running action's details and message if there is one, up to two
        /// further lines, and then optional agent-compatibility and failed-stage links.
        /// </summary>
        public static string GetBuildMessageBody(this HtmlHelper helper, BuildDTO build, TimeZoneOffsetInfo timeZoneOffsetInfo, out string extraLines)
        {
            bool inQuietPeriod = InQuietPeriod(build);

            string messageBody = HtmlStringIdentifier;
            extraLines = string.Empty;

            if (inQuietPeriod)
            {
                // QuietPeriodExpiry has a value here, because InQuietPeriod returns true only when
                // it does.
                messageBody += string.Format("In quiet period until {0}. ", build.QuietPeriodExpiry.Value.ToClientTime(timeZoneOffsetInfo));
                // Concatenating the MvcHtmlString from ActionLink appends its markup. The link
                // posts the build id to the endquietperiod action of the current controller.
                messageBody += helper.ActionLink("[End Quiet Period]", "endquietperiod", new { id = build.Id }, new { @class = "endQuietPeriod queryLink" });
            }
            else
            {
                string shortStatusMessage = string.Empty;
                string shortStatusMessageFirst = string.Empty;

                if (!string.IsNullOrEmpty(build.StatusMessage))
                {
                    // Dates inside the message are first formatted for the client's time zone. A
                    // leading marker is then dropped, and RemoveHtmlXss runs before any line is
                    // taken from the text.
                    shortStatusMessage = DatePickerUtils.FormatStringWithDate(timeZoneOffsetInfo, build.StatusMessage);
                    if (shortStatusMessage.StartsWith(HtmlStringIdentifier))
                        shortStatusMessage = shortStatusMessage.SafeSubstring(HtmlStringIdentifier.Length);
                    shortStatusMessage = shortStatusMessage.RemoveHtmlXss();
                    // Only the first line is shown inline. The full text stays in
                    // shortStatusMessage, whose first line GenerateExtraLines skips.
                    shortStatusMessageFirst = shortStatusMessage.FirstLine();
                }

                // When an action is running, the build message contributes only its first line.
                // The action icon, the encoded action name and the action's own message follow it,
                // and the build message's further lines are not used in this branch.
                if (build.RunningActionId != null)
                {
                    // Display the name of the action being performed
                    string iconName = GetActionIconName(build.RunningActionType);

                    messageBody +=
                        "<span class='statusMessage'>" + shortStatusMessageFirst + "</span>" +
                        "<br/>" +
                        "<span class='statusMessage'>Current action : </span>" +
                        "<img src='/content/images/action_icons/" + iconName +"' />&nbsp;" +
                        "<span>" + HttpUtility.HtmlEncode(build.RunningActionName) + "</span>";

                    // display the message for the action (if there is one)
                    if (string.IsNullOrEmpty(build.RunningActionMessage))
                    {
                        messageBody += "<br />";
                    }
                    else
                    {
                        // The action message goes through the same date formatting, marker
                        // stripping and RemoveHtmlXss as the build message, and its further lines
                        // are split off the same way.
                        string shortActionStatusMessage = DatePickerUtils.FormatStringWithDate(timeZoneOffsetInfo, build.RunningActionMessage);
                        if (shortActionStatusMessage.StartsWith(HtmlStringIdentifier))
                            shortActionStatusMessage = shortActionStatusMessage.SafeSubstring(HtmlStringIdentifier.Length);
                        shortActionStatusMessage = shortActionStatusMessage.RemoveHtmlXss();
                        string shortActionStatusMessageFirst = shortActionStatusMessage.FirstLine();

                        messageBody += "<br />" +
                                        "<span class='actionStatusMessage'>" + shortActionStatusMessageFirst + "</span>";

                        GenerateExtraLines(ref extraLines, ref messageBody, shortActionStatusMessage);
                    }
                }
                else if (!string.IsNullOrEmpty(build.StatusMessage))
                {
                    // display the message for the status
                    messageBody += "<span class='statusMessage'>" + shortStatusMessageFirst + "</span> ";

                    GenerateExtraLines(ref extraLines, ref messageBody, shortStatusMessage);
                }

                // Added only when the build has no compatible agent and its summary state is
                // Successful or Cancelled. The configuration name is passed as the route id.
                if (!build.HasCompatibleAgent && build.SummaryState.In(BuildSummaryState.Successful, BuildSummaryState.Cancelled))
                {
                    messageBody += " " + helper.ActionLink("[Agent Compatibility list]", "agents", "configurations", new { id = build.Configuration.Name }, new { @class = "queryLink" });
                }

                // For every summary state other than Queued, Cancelled and Successful, the last
                // stage in ExecutionFailed state, if any, is linked to its log page by build id
                // and stage id.
                if (build.SummaryState.In(
                        BuildSummaryState.Queued,
                        BuildSummaryState.Cancelled,
                        BuildSummaryState.Successful) == false)
                {
                    var lastFailedStage = build.Stages.LastOrDefault(x => x.State == BuildState.ExecutionFailed);
                    if (lastFailedStage != null)
                    {
                        messageBody += " " + helper.ActionLink("Failed Stage: " + lastFailedStage.Name
                            , "log", "builds", new { buildId = build.Id, stageId = lastFailedStage.Id }, null);
                    }
                }
            }

            // A non-empty extraLines gets the marker unless its text already starts with it, so
            // the marker is never doubled.
            if (!string.IsNullOrEmpty(extraLines))
            {
                extraLines = extraLines.StartsWith(HtmlStringIdentifier) ? extraLines : HtmlStringIdentifier + extraLines;
            }

            return messageBody;
        }

        /// <summary>
        /// Splits a message on '\n' and skips the first line, which callers already show. The lines
        /// at indexes 1 and 2 are appended to messageBody, each after a &lt;br /&gt;. Lines from
        /// index 3 onward are joined into extraLines with &lt;br /&gt; between them but not after
        /// the last. Example: "a\nb\nc\nd\ne" adds "&lt;br /&gt;b&lt;br /&gt;c" to the body and
        /// "d&lt;br /&gt;e" to extraLines. A message of one line changes neither string.
        /// </summary>
        private static void GenerateExtraLines(ref string extraLines, ref string messageBody, string statusMessage)
        {
            string[] allLines = statusMessage.Split('\n');
            if (allLines.Count() <= 1) return; //shortMessageForDisplay has no extra lines.

            //so lets build both parts of the extraLine..
            for (int i = 1; i < allLines.Length; i++)
            {
                //The first two lines goes into messageBody to be visible as much as possible..
                if (i < 3)
                {
                    messageBody += "<br />";
                    messageBody += allLines[i];
                }
                else //the rest goes into extraLines..
                {
                    extraLines += allLines[i];
                    if (i < allLines.Length - 1) extraLines += "<br />";
                }
            }
        }

        /// <summary>
        /// Gives the time spent in one status. The entry at index - 1 is taken as the next status
        /// in time, so the list is read as newest first. Example: [S2 at 10:05, S1 at 10:00] gives
        /// S1 five minutes. The first entry, or a status that IndexOf does not find (giving -1), is
        /// measured up to buildFinished, or up to now if the build has not finished.
        /// </summary>
        public static TimeSpan Duration(this BuildStatusDTO status, IEnumerable<BuildStatusDTO> statuses, DateTime? buildFinished)
        {
            TimeSpan duration;

            var array = statuses.ToArray();
            int index = Array.IndexOf(array, status);

            if (index < 1 || index >= array.Length)
            {
                DateTime terminationTime = buildFinished ?? DateTime.UtcNow;

                // A Promoted status dated after the build finished is measured to now rather than
                // to the finish time.
                if (status.State == BuildState.Promoted && buildFinished.HasValue && status.Date > buildFinished.Value)
                    terminationTime = DateTime.UtcNow;

                duration = terminationTime - status.Date;

                // A negative span, e.g. for another status dated after buildFinished, is clamped
                // to zero.
                if (duration.Ticks < 0)
                    duration = new TimeSpan();

                return duration;
            }

            duration = array[index - 1].Date - status.Date;
            return duration;
        }

        /// <summary>
        /// Returns a tooltip div with two links. "Edit" goes to the config wizard's start action
        /// and "Queue" (class "queue") goes to the configurations queue action. Both routes carry
        /// the configuration name, as a route value called Name, and the project slug.
        /// </summary>
        public static HtmlString ConfigTooltip(ConfigurationSummaryDTO config, UrlHelper url)
        {
            return new HtmlString(
                "<div class=\"tooltip\">" +
                    string.Format("<a href=\"{0}\">{1}</a>",
                        url.Action("start", "configwizard",
                            new { config.Name, project = config.Project.Slug }), "Edit") +
                    " | " +
                    string.Format("<a href=\"{0}\" class=\"queue\">{1}</a>",
                        url.Action("queue", "configurations",
                            new { config.Name, project = config.Project.Slug }), "Queue") +
                "</div>");
        }

        /// <summary>
        /// Renders prompt inputs for the variables that have a prompt type and a known element
        /// type, ordered by DisplayOrder and then naturally by name. Each variable becomes a
        /// plug-in property description, drawn by a fresh PropertyRenderer in Prompt style; the
        /// field name is the attribute-encoded variable name and the current value is passed in.
        /// When forPromotion is true, variables marked ReadOnlyOnPromotion are rendered with
        /// enabled set to false.
        /// </summary>
        public static string RenderVariablePrompt(TimeZoneOffsetInfo timeZoneOffsetInfo, IEnumerable<ConfigurationVariableDTO> variables, bool forPromotion = false)
        {
            StringBuilder builder = new StringBuilder();
            
            var comparer = new NaturalComparer();
            var config = variables.Where(v => v.PromptType.HasValue && v.ElementType != Continua.Common.Expressions.ElementType.Unknown).OrderBy(v => v.DisplayOrder).ThenBy(v => v.Name, comparer);
            foreach (ConfigurationVariableDTO v in config)
            {
                PlugInPropertyDescription property = ConvertVariablePromptToPluginProperty(v);
                bool enabled = !forPromotion || !v.ReadOnlyOnPromotion;

                PropertyRenderer renderer = new PropertyRenderer(timeZoneOffsetInfo);
                // ChoiceList properties are wrapped in a span with class "hidden". The renderer
                // call is otherwise the same as for other types.
                if (property.Type == PlugInPropertyType.ChoiceList)
                {
                    builder.Append("<span class=\"hidden\">");
                    renderer.Render(builder, RenderStyle.Prompt, property, HttpUtility.HtmlAttributeEncode(v.Name), v.Value, property.Default, false, enabled);
                    builder.Append("</span>");
                }
                else
                {
                    renderer.Render(builder, RenderStyle.Prompt, property, HttpUtility.HtmlAttributeEncode(v.Name), v.Value, property.Default, false, enabled);
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Uses the variable name as both identifier and display name, its value as default and its
        /// prompt type as property type, with Required validation when the variable is required.
        /// PromptType.Value is read without a check, so callers pass only variables whose
        /// PromptType has a value, as RenderVariablePrompt's filter ensures. Each value option
        /// becomes a PlugInPropertyValueOption built from its value and key.
        /// </summary>
        private static PlugInPropertyDescription ConvertVariablePromptToPluginProperty(ConfigurationVariableDTO variable)
        {
            PluginValidationType validationType = (variable.Required ? PluginValidationType.Required : PluginValidationType.None);
            PlugInPropertyDescription property = new PlugInPropertyDescription(variable.Name, "", variable.Name, variable.Description, variable.Value, variable.PromptType.Value, 0, "", false, null, null, null, 0, validationType, 0);
            if (variable.ValueOptions != null)
            {
                property.ValueOptions = variable.ValueOptions.Select(x => new PlugInPropertyValueOption(x.Value, x.Key)).ToArray();
            }
            return property;
        }

        /// <summary>
        /// Stores one posted form field in variables under its variable name. Example: key
        /// "variable.[Build_Number]" yields "Build_Number" once the ten-character prefix and
        /// everything from the closing bracket on are cut off. Values equal to the fixed
        /// checkbox-list marker are dropped first, and if nothing is left the variable is set to an
        /// empty string.
        /// </summary>
        public static void AddPostedVariable(ConfigurationDTO config, Dictionary<string, string> variables, string key, string[] values)
        {
            // Strip the 'variable.[' prefix...
            string variableKey = key.Substring(10);
            // Strip the rest of key (which is in square brackets - [<UNDERSCORE_DELIMITED_FULL_NAME_OF_VARIABLE>])
            string variableName = variableKey.Substring(0, variableKey.IndexOf(']'));

            values = values.Where(x => x != "__☼CheckBoxList☺Marker☼__").ToArray();
            if (values.Length == 0)
            {
                variables[variableName] = string.Empty;
                return;
            }

            var variable = config.Variables.FirstOrDefault(v => v.Name == variableName);
            // A name not found in config.Variables gives a null type, so the value falls through
            // to the plain storage paths below.
            var variableType = variable?.PromptType;
            if (variableType == PlugInPropertyType.MultipleSelection)
            {
                // "Handcrafted CVS/JSON" -- since we don't have a serializer available that we can reference from both 'Sharedplugins.Web' and 'Modules.Pipelines'...
                variables[variableName] = string.Join(",", values.Select(x => "\"" + x.Replace("\"", "\"\"") + "\""));
                return;
            }

            if (values.Length > 1)
            {
                // Runs only after the multiple-selection case, so several values for any other
                // prompt type are joined with newlines.
                variables[variableName] = String.Join(Environment.NewLine, values);
                return;
            }

            // Boolean values are normalised to "True" or "False", and input that bool.TryParse
            // cannot read is stored as "False".
            if (variableType == PlugInPropertyType.Boolean)
            {
                // Correctly serialize the 'bool' value into a string...
                if (!bool.TryParse(values[0], out var boolValue))
                {
                    boolValue = false;
                }

                variables[variableName] = boolValue.ToString();
                return;
            }

            variables[variableName] = values[0];
        }

        /// <summary>
        /// Builds an anchor by plain concatenation. linkName, linkUrl and classes are inserted
        /// exactly as given, so callers supply text that is already fit for HTML.
        /// </summary>
        public static string GenerateQuickLink(string linkName, string linkUrl, string classes = "")
        {
            return "<a href=\"" + linkUrl + "\" class=\"" + classes + "\" >" + linkName + "</a>";
        }

        /// <summary>
        /// Compiled, case-insensitive form of _linkPattern, shared by every call to
        /// RenderPlainTextAsHtml.
        /// </summary>
        static readonly Regex linkRegex = new Regex(_linkPattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Turns plain text into HTML and returns an empty string for null or empty input. Each
        /// line break becomes &lt;br /&gt;, matched links are wrapped in anchors that open a new
        /// window, and the whole result then goes through RemoveHtmlXss.
        /// </summary>
        public static string RenderPlainTextAsHtml(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            // CRLF is replaced before the single characters, so a Windows line break yields one
            // <br /> and not two.
            string str = text.Replace("\r\n", "<br />");
            str = str.Replace("\n", "<br />");
            str = str.Replace("\r", "<br />");
            str = linkRegex.Replace(str, "<a href=\"$1\" target=\"_blank\">$1</a>");
            str = str.Replace("href=\"www", "href=\"http://www");
            return str.RemoveHtmlXss();
        }

        public static string FixSystemUserNameForDisplay(this HtmlHelper helper, string username)
        {
            return RepositoryUserNameUtils.FixSystemUserNameForDisplay(username);
        }

        /// <summary>
        /// The server's id of the signed-in user, or Guid.Empty when no user is signed in.
        /// </summary>
        public static Guid GetUserId(this IIdentity identity)
        {
            // An identity that is not a ContinuaIdentity, or one without a user, also gives
            // Guid.Empty.
            return (identity as ContinuaIdentity)?.User?.Id ?? Guid.Empty;
        }

        public static DateTime ToClientTime(this DateTime utc, TimeZoneOffsetInfo timeZoneOffsetInfo)
        {
            return timeZoneOffsetInfo.ToClientTime(utc);
        }

        public static DateTime? ToClientTime(this DateTime? utc, TimeZoneOffsetInfo timeZoneOffsetInfo)
        {
            // Null stays null. A value is converted by the same TimeZoneOffsetInfo.ToClientTime
            // call as the non-nullable overload.
            return utc.HasValue ? timeZoneOffsetInfo.ToClientTime(utc.Value) : (DateTime?)null;
        }

        /// <summary>
        /// How long ago (or, for a later time, how long until) a UTC time is, e.g. "5 minutes";
        /// withPostfix gives "5 minutes ago" or "in 5 minutes".
        /// </summary>
        public static string ToHumanizedSummary(this DateTime utc, TimeZoneOffsetInfo timeZoneOffsetInfo, bool withPostfix = false)
        {
            // The span lies between two UTC times, so the client zone plays no part in it.
            // Duration makes the span non-negative for the text, while its sign chooses the
            // postfix: a time five minutes ago gives a positive span and "5 minutes ago".
            var span = DateTime.UtcNow - utc;
            var text = span.Duration().ToHumanizedSummary();
            if (!withPostfix)
            {
                return text;
            }

            // A span of exactly zero counts as past and gets " ago".
            return span.Ticks >= 0 ? text + " ago" : "in " + text;
        }

        public static string ToHumanizedSummary(this DateTime? utc, TimeZoneOffsetInfo timeZoneOffsetInfo, bool withPostfix = false)
        {
            // A missing time is shown as "Never".
            return utc.HasValue ? utc.Value.ToHumanizedSummary(timeZoneOffsetInfo, withPostfix) : "Never";
        }

        public static string ToShortTimeString(this DateTime utc, TimeZoneOffsetInfo timeZoneOffsetInfo)
        {
            // The value is converted to client time first and then formatted with the current
            // culture's short time pattern.
            return timeZoneOffsetInfo.ToClientTime(utc).ToShortTimeString();
        }

        public static string ToShortTimeString(this DateTime? utc, TimeZoneOffsetInfo timeZoneOffsetInfo)
        {
            // A missing time gives an empty string rather than a formatted value.
            return utc.HasValue ? utc.Value.ToShortTimeString(timeZoneOffsetInfo) : string.Empty;
        }

        /// <summary>
        /// Where to go back to: the returnUrl of the query, else the referring page, else the home
        /// page.
        /// </summary>
        public static string ReturnUrl(UrlHelper url)
        {
            var request = url.RequestContext.HttpContext.Request;
            var returnUrl = request.QueryString["returnUrl"];
            // Only a returnUrl that IsLocalUrl accepts is used. A query value pointing at another
            // host is ignored in favour of the referrer.
            if (!string.IsNullOrEmpty(returnUrl) && url.IsLocalUrl(returnUrl))
            {
                return returnUrl;
            }

            // url.Content("~/") resolves the application root, so the last fallback also works
            // when the site runs under a virtual directory.
            return request.UrlReferrer?.ToString() ?? url.Content("~/");
        }

        /// <summary>
        /// The first maxLength characters of the text with "…" added where it is cut; HTML tags
        /// are kept whole and not counted.
        /// </summary>
        public static string TruncateSkippingHtml(this string html, int maxLength)
        {
            // Null or empty input is returned as it came, without an ellipsis.
            if (string.IsNullOrEmpty(html))
            {
                return html;
            }

            var result = new StringBuilder();
            var textLength = 0;
            for (var i = 0; i < html.Length; i++)
            {
                // A '<' with a later '>' copies the whole tag without counting it. A '<' with no
                // '>' after it counts as one ordinary character, and entities such as &amp; count
                // one per character.
                if (html[i] == '<')
                {
                    var end = html.IndexOf('>', i);
                    if (end > i)
                    {
                        result.Append(html, i, end - i + 1);
                        i = end;
                        continue;
                    }
                }

                // The check comes before appending, so exactly maxLength text characters are kept
                // and "…" is added only if more text follows. Example: "<b>abcdef</b>" with
                // maxLength 3 gives "<b>abc…", while "<b>abc</b>" gives itself, with no ellipsis.
                if (textLength == maxLength)
                {
                    return result.Append("…").ToString();
                }

                result.Append(html[i]);
                textLength++;
            }

            return result.ToString();
        }

        /// <summary>
        /// About length characters of the text around the first place it holds the search text
        /// (ignoring case), with "…" where the text goes on; the start of the text where it does
        /// not hold it.
        /// </summary>
        public static string TruncateToText(this string value, string search, int length)
        {
            // Strings no longer than length, and null, are returned unchanged, so ellipses appear
            // only when something is cut.
            if (value == null || value.Length <= length)
            {
                return value;
            }

            var index = string.IsNullOrEmpty(search) ? -1 : value.IndexOf(search, StringComparison.OrdinalIgnoreCase);
            // The window is centred on the match and then clamped into the string. Example: a
            // 100-character value with "abc" at index 50 and length 20 gives start 50 - (20 - 3) /
            // 2 = 42, so the result is "…", characters 42 to 61, then "…". Because of the ellipses
            // the result can be up to two characters longer than length.
            var start = index < 0 ? 0 : Math.Max(0, Math.Min(index - (length - search.Length) / 2, value.Length - length));
            return (start > 0 ? "…" : string.Empty) + value.Substring(start, length) + (start + length < value.Length ? "…" : string.Empty);
        }

        /// <summary>
        /// The message for an artifact the web server's account may not read.
        /// </summary>
        public static string HandleArtifactSecurityException(Exception e, string fileName, string uncPath)
        {
            // The exception's Message sits directly before the advice sentence, with only a space
            // between them.
            return string.Format("Access to the artifact '{0}' at '{1}' was denied: {2} The account the web server runs as must be able to read the server's workspace.", fileName, uncPath, e.Message);
        }
    }
}
