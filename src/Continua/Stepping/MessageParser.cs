using System;
using System.Collections.Generic;
using System.Text;
using Continua.Stepping.Common.MessageParser;

namespace Continua.Stepping {
    /// <summary>
    /// Reads a service message line, "@@name[type key='value' ...]" or "##name[type ...]", into its
    /// message type with the parameters applied. Keys are matched in lower case. A line in no such
    /// form, or of a type not listed here, gives an <see cref="UnknownMessageType"/> and is logged
    /// as written.
    /// </summary>
    public static class MessageParser {
        private static readonly Dictionary<string, Func<string, MessageType>> MessageTypes =
            new Dictionary<string, Func<string, MessageType>>(StringComparer.OrdinalIgnoreCase) {
                { "message", raw => new SimpleMessageType(raw) },
                { "startgroup", raw => new StartGroupMessageType(raw) },
                { "endgroup", raw => new EndGroupMessageType(raw) },
                { "metric", raw => new MetricMessageType(raw) },
                { "setbuildvariable", raw => new SetBuildVariableMessageType(raw) },
                { "setservervariable", raw => new SetServerVariableMessageType(raw) },
                { "loadvariable", raw => new LoadVariableMessageType(raw) },
                { "acquirevariablelock", raw => new AcquireVariableLockMessageType(raw) },
                { "releasevariablelock", raw => new ReleaseVariableLockMessageType(raw) },
                { "setbuildversion", raw => new SetBuildVersionMessageType(raw) },
                { "setbuildstatus", raw => new SetBuildStatusMessageType(raw) },
                { "pinbuild", raw => new PinBuildMessageType(raw) },
                { "unpinbuild", raw => new UnpinBuildMessageType(raw) },
                { "tagbuild", raw => new TagBuildMessageType(raw) },
                { "removebuildtag", raw => new RemoveBuildTagMessageType(raw) },
                { "addbuildcomment", raw => new AddBuildCommentMessageType(raw) },
                { "importunittestresults", raw => new ImportUnitTestResultsMessageType(raw) }
            };

        /// <summary>
        /// Values are quoted with ' or ". With backSlashesAreEscaped a backslash escapes the
        /// character after it (\\ gives \); without it backslashes are kept, and only one before a
        /// quote escapes that quote. Errors in the parameters of a known type are thrown.
        /// </summary>
        public static ParseResult Parse(string line, bool backSlashesAreEscaped) {
            MessageType messageType;
            if (!TryReadMessage(line, backSlashesAreEscaped, out var typeName, out var parameters) ||
                !MessageTypes.TryGetValue(typeName, out var create)) {
                messageType = new UnknownMessageType(line);
            }
            else {
                messageType = create(line);
                messageType.ApplyParameters(parameters);
            }

            return new ParseResult(line, messageType);
        }

        private static bool TryReadMessage(string line, bool backSlashesAreEscaped, out string typeName, out Dictionary<string, string> parameters) {
            typeName = null;
            parameters = new Dictionary<string, string>();

            var text = line?.Trim();
            if (text == null || !(text.StartsWith("@@") || text.StartsWith("##"))) {
                return false;
            }

            var open = text.IndexOf('[');
            // The name between the prefix and the bracket is a single word.
            if (open < 3 || !IsWord(text, 2, open)) {
                return false;
            }

            var pos = open + 1;
            var start = pos;
            while (pos < text.Length && !char.IsWhiteSpace(text[pos]) && text[pos] != ']') {
                pos++;
            }
            if (pos == start) {
                return false;
            }
            typeName = text.Substring(start, pos - start);

            while (true) {
                while (pos < text.Length && char.IsWhiteSpace(text[pos])) {
                    pos++;
                }
                if (pos >= text.Length) {
                    return false;
                }
                if (text[pos] == ']') {
                    // Only whitespace may follow the closing bracket, which Trim removed.
                    return pos == text.Length - 1;
                }

                var equals = text.IndexOf('=', pos);
                if (equals < 0) {
                    return false;
                }
                var key = text.Substring(pos, equals - pos).Trim();
                pos = equals + 1;
                while (pos < text.Length && char.IsWhiteSpace(text[pos])) {
                    pos++;
                }
                if (key.Length == 0 || pos >= text.Length || (text[pos] != '\'' && text[pos] != '"')) {
                    return false;
                }

                var quote = text[pos++];
                var value = new StringBuilder();
                var closed = false;
                while (pos < text.Length) {
                    var c = text[pos++];
                    if (c == quote) {
                        closed = true;
                        break;
                    }
                    if (c == '\\' && pos < text.Length && (backSlashesAreEscaped || text[pos] == '\'' || text[pos] == '"')) {
                        c = text[pos++];
                    }
                    value.Append(c);
                }
                if (!closed) {
                    return false;
                }

                parameters[key.ToLowerInvariant()] = value.ToString();
            }
        }

        private static bool IsWord(string text, int start, int end) {
            for (var i = start; i < end; i++) {
                if (!char.IsLetterOrDigit(text[i]) && text[i] != '_') {
                    return false;
                }
            }
            return true;
        }
    }
}
