using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Extensions;

namespace Continua.Modules.Builds.Common
{
    /// <summary>
    /// Finds the issues that a changeset comment names with an issue connector's regular
    /// expression, and builds the links to them from the connector's server URL. The issue id is
    /// the "id" group of the expression, or the whole match; other named groups are kept as the
    /// issue's parameters ("name=value" pairs joined by '&amp;') and fill the {name} placeholders
    /// of the URL like the repository placeholders do.
    /// </summary>
    public static class IssueRegex
    {
        private const string IdGroup = "id";

        /// <summary>
        /// Maps each issue id in the comment to its parameters; an id found twice keeps the first.
        /// </summary>
        public static IDictionary<string, string> ParseIssueIds(string comment, string regex)
        {
            var result = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(comment) || string.IsNullOrEmpty(regex))
                return result;

            var expression = new Regex(regex, RegexOptions.IgnoreCase);
            foreach (Match match in expression.Matches(comment))
            {
                var id = GetIssueId(expression, match);
                if (string.IsNullOrEmpty(id) || result.ContainsKey(id))
                    continue;

                var parameters = expression.GetGroupNames()
                    .Where(name => name != IdGroup && !int.TryParse(name, out _) && match.Groups[name].Success)
                    .Select(name => name + "=" + Uri.EscapeDataString(match.Groups[name].Value));
                result.Add(id, string.Join("&", parameters));
            }

            return result;
        }

        /// <summary>
        /// The server URL with its {name} placeholders replaced, the issue parameters taking
        /// precedence over the other placeholders.
        /// </summary>
        public static string GenerateLinks(string serverUrl, IDictionary<string, string> placeholders, string issueParams)
        {
            if (string.IsNullOrEmpty(serverUrl))
                return serverUrl;

            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (placeholders != null)
            {
                foreach (var placeholder in placeholders)
                    values[placeholder.Key] = placeholder.Value;
            }

            if (!string.IsNullOrEmpty(issueParams))
            {
                foreach (var pair in issueParams.Split('&'))
                {
                    var name = pair.SplitOnFirstMatch("=", out var value);
                    if (!string.IsNullOrEmpty(name))
                        values[name] = Uri.UnescapeDataString(value ?? string.Empty);
                }
            }

            return Regex.Replace(serverUrl, @"\{(\w+)\}", m => values.TryGetValue(m.Groups[1].Value, out var value) ? value : m.Value);
        }

        /// <summary>
        /// The comment as HTML, free of markup, with line breaks and with each issue it names
        /// linked to the issue's URL.
        /// </summary>
        public static string ReplaceIssueLinksInChangesetCommentHtml(ChangesetDTO changeset)
        {
            var html = (changeset.Comment ?? string.Empty).RemoveHtmlXss();
            var regex = changeset.IssueConnector?.Regex;
            if (!string.IsNullOrEmpty(regex) && changeset.Issues != null && changeset.Issues.Count > 0)
            {
                var urls = changeset.Issues.Where(i => i.Name != null && !string.IsNullOrEmpty(i.IssueURL))
                    .GroupBy(i => i.Name).ToDictionary(g => g.Key, g => g.First().IssueURL);
                var expression = new Regex(regex, RegexOptions.IgnoreCase);
                html = expression.Replace(html, m =>
                {
                    var id = GetIssueId(expression, m);
                    return id != null && urls.TryGetValue(id, out var url)
                        ? $"<a href=\"{url}\" target=\"_blank\">{m.Value}</a>"
                        : m.Value;
                });
            }

            return html.Replace("\n", "<br />");
        }

        private static string GetIssueId(Regex expression, Match match)
        {
            return expression.GetGroupNames().Contains(IdGroup) && match.Groups[IdGroup].Success
                ? match.Groups[IdGroup].Value
                : match.Value;
        }
    }
}
