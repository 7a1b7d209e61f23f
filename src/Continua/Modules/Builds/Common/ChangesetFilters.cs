/*
 * Maps each changeset filter type to display text (label, longer description, input placeholder
 * and tooltip) through four lookup tables, exposed mostly as extension methods. Lookups fall back
 * to an empty string when a type has no entry. The string overloads first parse the name
 * case-insensitively, so an unknown or null name also yields empty text. Keys for callers come
 * from camel-casing enum names, so GetKey, GetFilterKeys and the dictionary builders produce
 * matching keys for the same type.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Continua.Modules.Builds.Common.Enums;
using Continua.Shared.Extensions;

public static class ChangesetFilters
{
    /// <summary>
    /// Short labels; the Id and User entries differ from the enum names.
    /// </summary>
    private static readonly Dictionary<ChangesetFilterType, string> _filterLabels =
        new Dictionary<ChangesetFilterType, string>
        {
            {ChangesetFilterType.Default, "Default"},
            {ChangesetFilterType.Id, "Changeset ID"},
            {ChangesetFilterType.Branch, "Branch"},
            {ChangesetFilterType.Message, "Message"},
            {ChangesetFilterType.Repository, "Repository"},
            {ChangesetFilterType.User, "Username"}
        };

    /// <summary>
    /// Longer forms of the labels, read by GetDescription and GetFilterDescriptions.
    /// </summary>
    private static readonly Dictionary<ChangesetFilterType, string> _filterDescriptions =
        new Dictionary<ChangesetFilterType, string>
        {
            {ChangesetFilterType.Default, "Default"},
            {ChangesetFilterType.Id, "Changeset ID"},
            {ChangesetFilterType.Branch, "Branch Name"},
            {ChangesetFilterType.Message, "Commit Message"},
            {ChangesetFilterType.Repository, "Repository Name"},
            {ChangesetFilterType.User, "Username"}
        };

    /// <summary>
    /// Read by both GetPlaceHolderText overloads; no method returns this whole table.
    /// </summary>
    private static readonly Dictionary<ChangesetFilterType, string> _filterPlaceHolderTexts = new Dictionary<ChangesetFilterType, string>
    {
        {ChangesetFilterType.Default, "id, commit message or user"},
        {ChangesetFilterType.Id, "commit hash or revision"},
        {ChangesetFilterType.Branch, "branch name"},
        {ChangesetFilterType.Message, "commit message"},
        {ChangesetFilterType.Repository, "repository name"},
        {ChangesetFilterType.User, "username"}
    };

    /// <summary>
    /// Each tooltip states that matching is by containment of the full entered text, and the
    /// Default entry covers id, message and user together.
    /// </summary>
    private static readonly Dictionary<ChangesetFilterType, string> _filterToolTips = new Dictionary<ChangesetFilterType, string>
    {
        {ChangesetFilterType.Default, "Enter search text. Changesets with an id (commit hash or revision), commit message or username (author or committer) which contains the full text entered will be displayed"},
        {ChangesetFilterType.Id, "Enter search text. Changesets with an id (commit hash or revision) which contains the full text entered will be displayed"},
        {ChangesetFilterType.Branch, "Enter search text. Changesets with a branch which contains the full text entered will be displayed"},
        {ChangesetFilterType.Message, "Enter search text. Changesets with an commit message or comment which contains the full text entered will be displayed"},
        {ChangesetFilterType.Repository, "Enter search text. Changesets for a repository name which contains the full text entered will be displayed (only useful if you have more than one repository)"},
        {ChangesetFilterType.User, "Enter search text. Changesets with a username (author or committer) which contains the full text entered will be displayed"}
    };

    /// <summary>
    /// A value with no entry, such as an integer cast to the enum outside its members, returns an
    /// empty string rather than throwing.
    /// </summary>
    public static String GetDescription(this ChangesetFilterType filterType)
        => _filterDescriptions.TryGetValue(filterType, out var description) ? description : String.Empty;

    public static String GetLabel(this ChangesetFilterType filterType)
        => _filterLabels.TryGetValue(filterType, out var label) ? label : String.Empty;

    public static String GetToolTip(this ChangesetFilterType filterType)
        => _filterToolTips.TryGetValue(filterType, out var label) ? label : String.Empty;

    /// <summary>
    /// Parsing ignores case, so "branch" and "BRANCH" both resolve to Branch; a numeric string that
    /// parses but has no table entry still ends as an empty string.
    /// </summary>
    public static string GetToolTip(string filterTypeString)
        => Enum.TryParse(filterTypeString, true, out ChangesetFilterType filterType) ? filterType.GetToolTip() : String.Empty;

    public static String GetPlaceHolderText(this ChangesetFilterType filterType)
        => _filterPlaceHolderTexts.TryGetValue(filterType, out var placeHolderText) ? placeHolderText : String.Empty;

    public static String GetPlaceHolderText(string filterTypeString)
        => Enum.TryParse(filterTypeString, true, out ChangesetFilterType filterType) ? filterType.GetPlaceHolderText() : String.Empty;

    /// <summary>
    /// Uses the same conversion as GetFilterKeys and the dictionary builders, so a key from here
    /// matches theirs.
    /// </summary>
    public static String GetKey(this ChangesetFilterType filterType)
        => filterType.ToString().ToCamelCase(true);

    /// <summary>
    /// Lists every enum name, including any without table entries, so it can hold keys absent from
    /// the label and description dictionaries.
    /// </summary>
    public static IList<String> GetFilterKeys() => Enum.GetNames(typeof(ChangesetFilterType))
        .Select(x => x.ToCamelCase(true))
        .ToList();

    /// <summary>
    /// Builds a new dictionary on each call; changing it leaves the static table untouched.
    /// </summary>
    public static IDictionary<String, String> GetFilterLabels() => _filterLabels
        .ToDictionary(x => x.Key.ToString().ToCamelCase(true), x => x.Value);

    /// <summary>
    /// Same shape and keys as GetFilterLabels, with description values.
    /// </summary>
    public static IDictionary<String, String> GetFilterDescriptions() => _filterDescriptions
        .ToDictionary(x => x.Key.ToString().ToCamelCase(true), x => x.Value);
}
