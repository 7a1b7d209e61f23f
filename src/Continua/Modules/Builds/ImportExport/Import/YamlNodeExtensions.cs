/*
 * Converts YamlDotNet nodes into plain values and collections for the import entities. Most
 * converters absorb a wrong node type or unparseable text by returning a fallback (null, false,
 * -1, Guid.Empty, DateTime.MinValue or an empty list) instead of throwing. As a result, a
 * malformed field quietly takes its fallback value. ToMappedChildNodeList builds ImportedEntity
 * objects by calling their Load, which is how entities such as
 * ImportedVariablePromptValidationExpression are filled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using YamlDotNet.RepresentationModel;

namespace Continua.Modules.Builds.ImportExport.Import
{
    public static class YamlNodeExtensions
    {
        public static string ToStringValue(this YamlNode node)
        {
            return (node as YamlScalarNode)?.Value;
        }

        public static bool ToBooleanValue(this YamlNode node)
        {
            // The comparison is exact and case-sensitive, so only "true" gives true; "True", "yes"
            // or a missing node all give false.
            return (node as YamlScalarNode)?.Value == "true";
        }

        public static int ToIntegerValue(this YamlNode node)
        {
            var s = (node as YamlScalarNode)?.Value;
            // A literal -1 and an unparseable value both return -1; use ToNullableIntegerValue
            // when the two must be told apart.
            return int.TryParse(s, out var i) ? i : -1;
        }

        public static int? ToNullableIntegerValue(this YamlNode node)
        {
            var s = (node as YamlScalarNode)?.Value;
            return int.TryParse(s, out var i) ? i : null;
        }

        public static Guid ToGuidValue(this YamlNode node)
        {
            string value = (node as YamlScalarNode)?.Value;
            return Guid.TryParse(value, out var result) ? result : Guid.Empty;
        }

        public static DateTime ToDateTimeValue(this YamlNode node, DateTimeKind dateTimeKind = DateTimeKind.Utc)
        {
            string value = (node as YamlScalarNode)?.Value;
            DateTime dateTime;
            // RoundtripKind keeps the kind written in the text: a trailing Z parses as Utc, an
            // offset as Local, and neither as Unspecified.
            if (!DateTime.TryParse(value, null, DateTimeStyles.RoundtripKind, out dateTime))
                dateTime = DateTime.MinValue;

            // Any requested kind other than Local yields UTC, and an Unspecified parse result is
            // treated as local time by ToUniversalTime.
            dateTime = dateTimeKind == DateTimeKind.Local ? dateTime.ToLocalTime() : dateTime.ToUniversalTime();

            return dateTime;
        }

        public static IList<YamlNode> ToChildNodeList(this YamlNode node)
        {
            if (!(node is YamlSequenceNode sequenceNode))
                return new List<YamlNode>();

            return sequenceNode.Children;
        }

        /// <summary>
        /// Each sequence item becomes a new T with the document set before Load; an item that is
        /// not a mapping reaches Load as null, so T must accept null
        /// (ImportedVariablePromptValidationExpression then keeps its defaults).
        /// </summary>
        public static IList<T> ToMappedChildNodeList<T>(this YamlNode node, ImportedDocument importedDocument) where T : ImportedEntity, new()
        {
            List<T> list = new List<T>();

            if (!(node is YamlSequenceNode sequenceNode))
                return list;

            foreach (var childNode in sequenceNode.Children)
            {
                YamlMappingNode childMapNode = childNode as YamlMappingNode;
                T importedEntity = new T();
                importedEntity.ImportedDocument = importedDocument;
                importedEntity.Load(childMapNode);
                list.Add(importedEntity);
            }

            return list;
        }

        public static IDictionary<string, string> ToMappedChildNodeDictionary(this YamlNode node)
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>();

            if (!(node is YamlMappingNode mappingNode))
                return dictionary;

            foreach (var kvp in mappingNode.Children)
            {
                YamlNode childNode = kvp.Key;

                if (childNode.NodeType == YamlNodeType.Scalar)
                {
                    if (childNode is YamlScalarNode child)
                    {
                        string value = kvp.Value.ToStringValue();
                        // Only an unquoted null becomes a real null; a quoted "null" stays the
                        // four-letter string, and a non-scalar value gives null through
                        // ToStringValue.
                        if (kvp.Value is YamlScalarNode vn && vn.Style == YamlDotNet.Core.ScalarStyle.
                                Plain && value == "null")
                            value = null;
                        dictionary.Add(child.Value, value);
                    }
                }
            }

            return dictionary;
        }

        public static IList<string> ToStringList(this YamlNode node)
        {
            List<string> list = new List<string>();

            if (!(node is YamlSequenceNode sequenceNode))
                return list;

            foreach (var childNode in sequenceNode.Children)
            {
                // A non-scalar item adds a null entry, so the list keeps one entry per sequence
                // item in the same positions.
                string s = (childNode as YamlScalarNode).ToStringValue();
                list.Add(s);
            }

            return list;
        }

        public static IList<Guid> ToIdList(this YamlNode node)
        {
            List<Guid> list = new List<Guid>();

            if (!(node is YamlSequenceNode sequenceNode))
                return list;

            foreach (var childNode in sequenceNode.Children)
            {
                // Unlike ToStringList, items that are not scalars or do not parse as a Guid are
                // dropped, so the result can be shorter than the sequence.
                if (Guid.TryParse((childNode as YamlScalarNode).ToStringValue(), out Guid id))
                    list.Add(id);
            }

            return list;
        }
    }
}
