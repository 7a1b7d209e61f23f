using System.IO;
using Xunit;

namespace Continua.Tests.Programs
{
    public class PfXmlTests
    {
        [Fact]
        public void RewritesTheFileIndented()
        {
            var folder = ProgramRunner.NewFolder();
            var file = Path.Combine(folder, "doc.xml");
            File.WriteAllText(file, "<a><b x=\"1\"><c/></b></a>");

            var (exitCode, _) = ProgramRunner.Run("pfXML.exe", folder, file);

            Assert.Equal(0, exitCode);
            Assert.Equal("<a>\n  <b x=\"1\">\n    <c />\n  </b>\n</a>", File.ReadAllText(file).Replace("\r\n", "\n"));
        }

        [Fact]
        public void UnreadableFileExitsWithOne()
        {
            var folder = ProgramRunner.NewFolder();
            var file = Path.Combine(folder, "broken.xml");
            File.WriteAllText(file, "<a><b></a>");

            var (exitCode, output) = ProgramRunner.Run("pfXML.exe", folder, file);

            Assert.Equal(1, exitCode);
            Assert.StartsWith("Couldn't load the XML document.", output);
            Assert.Equal("<a><b></a>", File.ReadAllText(file));
        }
    }
}
