/*
 * Checks how the stage context and MessageParser turn output lines holding @@continua or
 * ##continua service messages into build variables, metrics, groups and messages. It also covers
 * how parameters are unquoted and unescaped, how statuses map to message types, and how bad lines
 * are logged or fail the build.
 */
using System.Globalization;
using System.Linq;
using Continua.Common.Expressions;
using Continua.Shared.Variables;
using Continua.Stepping;
using Continua.Stepping.Common;
using Xunit;

namespace Continua.Tests.Stepping
{
    public class ServiceMessageTests
    {
        [Fact]
        public void ProcessOutputLinesSetVariablesSendMetricsGroupsAndMessages()
        {
            var stage = new StageRunner();
            // Output must exist in the Build namespace for setBuildVariable to have a value to
            // set.
            stage.Build.Add("Output", "", "", ElementType.Text);

            // The text holds five lines split on \n, one ending in \r\n: plain output, then a
            // variable, a metric, a group start and a warning message.
            var status = stage.Context.SendLogMessage(
                "compiling\n@@continua[setBuildVariable name='Output' value='C:\\\\out\\\\bin']\r\n##continua[metric name='Coverage' category='Tests' value='81.5']\n" +
                "@@continua[startGroup name='Tests']\n@@continua[message text='it\\'s slow' status='warning']", false, false, "Run Tests");

            // The warning line makes the returned status Warning, though the other lines are
            // informational.
            Assert.Equal(MessageStatusType.Warning, status);
            // The doubled backslashes in the message come out as single ones.
            Assert.Equal(@"C:\out\bin", stage.Value("Output"));
            Assert.Equal(("Tests", "Coverage", 81.5m), stage.Metrics.Select(m => (m.Category, m.Name, m.Value)).Single());
            Assert.Contains(stage.Messages, m => m is MessageGroup g && g.GroupType == MessageGroupType.Begin && g.Text == "Tests");
            Assert.Contains("compiling", stage.Texts(MessageStatusType.Information));
            Assert.Contains("it's slow", stage.Texts(MessageStatusType.Warning));
        }

        [Fact]
        public void AnInvalidServiceMessageFailsTheLineWithTheReason()
        {
            var stage = new StageRunner();

            // The metric has no name, so that line fails, and the line after it is never logged.
            stage.Context.SendLogMessage("@@continua[metric category='Tests' value='1']\nnot reached", false, false, "Run Tests");

            Assert.Contains("name not specified for metric", stage.Context.BuildFailedMessage);
            Assert.Contains(stage.Texts(MessageStatusType.Error), t => t.Contains("name not specified for metric"));
            Assert.DoesNotContain("not reached", stage.Messages.Select(m => m.Text));
            Assert.Empty(stage.Metrics);
        }

        /// <summary>
        /// The service message's value has a dot decimal separator whatever the agent's culture (here one whose
        /// decimal separator is a comma and whose group separator is a dot).
        /// </summary>
        [Fact]
        public void AMetricValueKeepsItsDecimalPointUnderACommaCulture()
        {
            // Switches the thread's culture and restores it in finally, so later tests on the
            // thread keep theirs.
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var result = MessageParser.Parse("@@continua[metric name='Coverage' category='Tests' value='81.5']", true);

                Assert.Equal(81.5m, result.Metrics.Single().Value);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Theory]
        [InlineData(@"@@continua[setBuildVariable name='v' value='C:\\dir']", true, @"C:\dir")]
        [InlineData(@"@@continua[setBuildVariable name='v' value='C:\dir']", false, @"C:\dir")]
        [InlineData(@"##continua[setBuildVariable name='v' value='it\'s']", false, "it's")]
        [InlineData(@"@@continua[setBuildVariable Name='v' value=""say 'hi'""]", true, "say 'hi'")]
        public void ValuesAreUnquotedAndUnescaped(string line, bool backSlashesAreEscaped, string expected)
        {
            // With backSlashesAreEscaped true, \\ becomes \; with it false, a lone \ stays as
            // written. Double quotes let the value hold single quotes.
            var result = MessageParser.Parse(line, backSlashesAreEscaped);

            Assert.Equal(expected, result.BuildVariables["v"].Value);
        }

        [Theory]
        [InlineData("status='error'", MessageStatusType.Error)]
        [InlineData("status='error' ignoreErrors='true'", MessageStatusType.DisplayError)]
        [InlineData("ignoreErrors='true' status='warning'", MessageStatusType.DisplayWarning)]
        public void StatusesMapToMessageTypes(string parameters, MessageStatusType expected)
        {
            // ignoreErrors='true' turns error into DisplayError and warning into DisplayWarning,
            // whichever order the parameters come in.
            var result = MessageParser.Parse("@@continua[message text='x' " + parameters + "]", true);

            Assert.Equal(expected, result.Message.MessageType);
            Assert.Equal("x", result.Message.Text);
        }

        [Theory]
        [InlineData("@@continua[noSuchType text='x']")]
        [InlineData("@@continua[message text='x'")]
        [InlineData("@@continua[message text]")]
        [InlineData("@@ continua[message text='x']")]
        public void UnknownOrMalformedLinesAreLoggedAsWritten(string line)
        {
            // An unknown type, a missing bracket, a parameter without a value or a space before
            // continua all leave the line as plain information text.
            var result = MessageParser.Parse(line, true);

            Assert.Equal(MessageStatusType.Information, result.Message.MessageType);
            Assert.Equal(line, result.Message.Text);
            Assert.Empty(result.BuildVariables);
        }
    }
}
