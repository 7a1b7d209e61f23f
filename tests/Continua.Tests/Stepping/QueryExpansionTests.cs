/*
 * Tests expansion of %variable% references and $object$ expressions in text. Variables resolve
 * against a Build namespace whose parent, Configuration, is also reachable by qualified name. Each
 * test builds a fresh engine, so no variable state carries over between tests. Failures are
 * checked both through TryExpand's error and through ValidateExpression's message.
 */
using System.Linq;
using Continua.Common.Expressions;
using Continua.Querying;
using Continua.Shared.Descriptors;
using Continua.Shared.Variables;
using Continua.Stepping.Variables.Descriptors;
using Xunit;

namespace Continua.Tests.Stepping
{
    public class QueryExpansionTests
    {
        /// <summary>
        /// Version 1.2 lives in Build and Target Release in its parent Configuration. A given root
        /// replaces the default one.
        /// </summary>
        private static QueryExpansionEngine Engine(RootDescriptor root = null)
        {
            var configuration = new VariableNamespace("Configuration");
            configuration.Add("Target", "", "Release", ElementType.Text);
            var build = new VariableNamespace("Build", configuration);
            build.Add("Version", "", "1.2", ElementType.Text);
            return new QueryExpansionEngine(NamespaceDescriptor.NewFromNamespace(build, true), root ?? new RootDescriptor());
        }

        /// <summary>
        /// The query parser's reader looks the given number of characters ahead, one as Peek() does.
        /// </summary>
        [Theory]
        [InlineData(1, 'a')]
        [InlineData(3, 'c')]
        public void ThePeekOfACountIsTheCharacterThatFarAhead(int count, char expected)
        {
            // Peek(1) gives the current character, so Peek(3) on "abc" gives 'c'.
            Assert.Equal(expected, new RentaRel.ParserFramework.Reader("abc").Peek(count));
        }

        [Fact]
        public void ExpandsVariablesObjectsAndEscapesInText()
        {
            // The expected result traces as follows. %Version% gives 1.2 and
            // %Configuration.Target% gives Release. The escaped quote in the string literal gives
            // a"b, and a variable inside an expression gives 1.2. Finally %% gives %, and $$ gives
            // $.
            var expanded = Engine().TryExpand("v%Version% of %Configuration.Target% $Utils.GetString(\"a\\\"b\")$ $Utils.GetString(%Version%)$ 100%% $$", out var descriptor, out var error);

            // The engine's error text serves as the assertion message.
            Assert.True(expanded, error);
            Assert.Equal("v1.2 of Release a\"b 1.2 100% $", descriptor.ToString());
        }

        [Fact]
        public void ServerNowOnTheAgentIsTheCurrentTime()
        {
            // The agent's root, as AgentRootDescriptorFactory.ForBuild makes it with the offset the server sends (0).
            var expanded = Engine(new RootDescriptor(0, "", "", agentSide: true)).TryExpand("$Server.Now.MinutesAgo$", out var descriptor, out var error);

            Assert.True(expanded, error);
            Assert.Equal("0", descriptor.ToString());
        }

        [Theory]
        [InlineData("", "True")]
        [InlineData("yes", "True")]
        [InlineData("true", "False")]
        public void ToBooleanGivesABooleanForAnyText(string text, string expected)
        {
            // Not inverts ToBoolean: "" and "yes" read as false and show True, while "true" reads
            // as true and shows False.
            var expanded = Engine().TryExpand("$Utils.GetString(\"" + text + "\").ToBoolean.Not$", out var descriptor, out var error);

            Assert.True(expanded, error);
            Assert.Equal(expected, descriptor.ToString());
        }

        [Fact]
        public void AFailedOverwriteKeepsTheOldVariable()
        {
            var build = new VariableNamespace("Build");
            build.Add("Count", "", "1", ElementType.Numeric);

            // "many" is not numeric, so the overwrite throws before replacing Count.
            Assert.Throws<Continua.Shared.Exceptions.ValidationException>(() => build.Add("Count", "", "many", ElementType.Numeric, overwriteExisting: true));
            Assert.Equal("1", build.Resolve("Count")?.Value);
        }

        [Theory]
        [InlineData("%Missing%")]
        [InlineData("%Nowhere.Version%")]
        [InlineData("abc %Version")]
        [InlineData("$Utils.NoSuchFunction()$")]
        [InlineData("$Utils.$")]
        public void UnresolvableQueriesFailWithTheParsersMessage(string text)
        {
            var engine = Engine();

            // Both paths must fail, and the validation message must quote the original text.
            Assert.False(engine.TryExpand(text, out _, out var error));
            Assert.False(string.IsNullOrEmpty(error));
            Assert.False(engine.ValidateExpression(text, out var validation));
            Assert.Contains(text, validation);
        }

        [Fact]
        public void AnUnresolvableQueryKeepsItsTextOnce()
        {
            // A failed expansion still returns a descriptor. Resolvable parts are expanded and the
            // unresolved reference is kept once, verbatim.
            Assert.False(Engine().TryExpand("%Version% %Missing% end", out var descriptor, out _));
            Assert.Equal("1.2 %Missing% end", descriptor.ToString());
        }

        [Fact]
        public void SuggestsNamespacesVariablesAndMembers()
        {
            var engine = Engine();

            // After "%", suggestions include namespace names and variables from both Build and its
            // parent.
            var variables = engine.GetQuerySuggestions("%").Select(s => s.Value).ToList();
            var members = engine.GetQuerySuggestions("$Utils.").Select(s => s.Value).ToList();

            Assert.Contains("Configuration", variables);
            Assert.Contains("Version", variables);
            Assert.Contains("Target", variables);
            Assert.Contains("GetString", members);
        }
    }
}
