/*
 * Sits in YamlDotNet's chain of event emitters and switches any non-empty string that holds a line
 * break to literal block style before passing the event on. Other scalars are forwarded unchanged.
 * For example, "line1\nline2" is written as a "|" block rather than in its default style.
 */
using System;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.EventEmitters;

namespace Continua.Modules.Builds.ImportExport
{
    public class MultilineScalarFlowStyleEmitter : ChainedEventEmitter
    {
        public MultilineScalarFlowStyleEmitter(YamlDotNet.Serialization.IEventEmitter nextEmitter)
            : base(nextEmitter)
        {
        }

        public override void Emit(ScalarEventInfo eventInfo, YamlDotNet.Core.IEmitter emitter)
        {
            if (typeof(string).IsAssignableFrom(eventInfo.Source.Type))
            {
                var value = eventInfo.Source.Value as string;
                if (!string.IsNullOrEmpty(value))
                {
                    // Looks for carriage return, line feed, next line, and the Unicode line and
                    // paragraph separators, which YAML treats as line breaks.
                    var isMultiLine = value.IndexOfAny(new char[] { '\r', '\n', '\x85', '\x2028', '\x2029' }) >= 0;
                    if (isMultiLine)
                    {
                        eventInfo = new ScalarEventInfo(eventInfo.Source)
                        {
                            Style = YamlDotNet.Core.ScalarStyle.Literal
                        };
                    }
                }
            }
            nextEmitter.Emit(eventInfo, emitter);
        }
    }
}
