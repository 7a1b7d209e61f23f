using System.IO;
using System.Linq;
using Continua.Modules.Builds.Actions;
using Xunit;

namespace Continua.Tests.Actions
{
    public class TransformConfigFileActionTests
    {
        [Fact]
        public void RunsTheTransformsProgramOnTheWorkspaceFiles()
        {
            var stage = new StageRunner();
            File.WriteAllText(Path.Combine(stage.WorkspacePath, "web.config"), "<configuration><appSettings><add key=\"a\" value=\"1\"/></appSettings></configuration>");
            File.WriteAllText(Path.Combine(stage.WorkspacePath, "web.release.config"),
                "<configuration xmlns:xdt=\"http://schemas.microsoft.com/XML-Document-Transform\"><appSettings>" +
                "<add key=\"a\" value=\"2\" xdt:Transform=\"SetAttributes\" xdt:Locator=\"Match(key)\"/></appSettings></configuration>");

            var result = stage.Run(new TransformConfigFileAction { SourceFile = "web.config", TransformFile = "web.release.config", DestinationFile = "out/web.config" });

            Assert.True(result.Success, string.Join("\n", stage.Messages.Select(m => m.Text)));
            Assert.Contains("<add key=\"a\" value=\"2\" />", File.ReadAllText(Path.Combine(stage.WorkspacePath, "out", "web.config")));
        }
    }
}
