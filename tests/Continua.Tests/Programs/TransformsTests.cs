/*
 * Runs the Continua.Transforms.exe program through ProgramRunner and checks its exit code, console
 * output and destination file in three cases: a transform that succeeds, a transform that fails
 * while it is applied, and a missing source file. Each test writes its inputs into a fresh folder
 * from NewFolder and passes that folder to Run. Relative file arguments such as "out.config" are
 * then looked for inside that folder.
 */
using System.IO;
using Xunit;

namespace Continua.Tests.Programs
{
    public class TransformsTests
    {
        /// <summary>
        /// An XDT transform whose Match(key) locator picks the appSettings entry with key "a" and
        /// whose SetAttributes step replaces its value. Applied to the source the tests write, it
        /// turns value "1" into "2".
        /// </summary>
        private const string Transform =
            "<configuration xmlns:xdt=\"http://schemas.microsoft.com/XML-Document-Transform\"><appSettings>" +
            "<add key=\"a\" value=\"2\" xdt:Transform=\"SetAttributes\" xdt:Locator=\"Match(key)\"/></appSettings></configuration>";

        [Fact]
        public void WritesTheTransformedDocumentCreatingItsFolder()
        {
            var folder = ProgramRunner.NewFolder();
            File.WriteAllText(Path.Combine(folder, "web.config"), "<configuration><appSettings><add key=\"a\" value=\"1\"/></appSettings></configuration>");
            File.WriteAllText(Path.Combine(folder, "web.release.config"), Transform);
            // The destination lies in an "out" subfolder that is never created beforehand, so
            // success here also shows the program creates the missing folder.
            var destination = Path.Combine(folder, "out", "web.config");

            var (exitCode, output) = ProgramRunner.Run("Continua.Transforms.exe", folder, "web.config", "web.release.config", destination);

            Assert.Equal(0, exitCode);
            Assert.Contains("Transform completed OK.", output);
            // The expected text has a space before "/>", so the assertion depends on the exact way
            // the output writes the self-closing element.
            Assert.Contains("<add key=\"a\" value=\"2\" />", File.ReadAllText(destination));
        }

        /// <summary>
        /// A transform that fails while it is applied (an unknown transform name) fails the program
        /// and leaves no half-transformed destination behind.
        /// </summary>
        [Fact]
        public void ATransformThatFailsToApplyExitsWithOneAndWritesNothing()
        {
            var folder = ProgramRunner.NewFolder();
            File.WriteAllText(Path.Combine(folder, "web.config"), "<configuration><appSettings><add key=\"a\" value=\"1\"/></appSettings></configuration>");
            // Only the transform name is replaced, so the transform file still parses as XML and
            // the failure comes from the unknown name.
            File.WriteAllText(Path.Combine(folder, "web.release.config"), Transform.Replace("SetAttributes", "NoSuchTransform"));

            var (exitCode, output) = ProgramRunner.Run("Continua.Transforms.exe", folder, "web.config", "web.release.config", "out.config");

            Assert.Equal(1, exitCode);
            Assert.DoesNotContain("Transform completed OK.", output);
            Assert.False(File.Exists(Path.Combine(folder, "out.config")));
        }

        [Fact]
        public void MissingSourceFileExitsWithOne()
        {
            var folder = ProgramRunner.NewFolder();
            File.WriteAllText(Path.Combine(folder, "web.release.config"), Transform);

            var (exitCode, output) = ProgramRunner.Run("Continua.Transforms.exe", folder, "web.config", "web.release.config", "out.config");

            Assert.Equal(1, exitCode);
            // Only the transform file was written. The message names the source exactly as it was
            // given on the command line.
            Assert.Contains("Source file does not exist : web.config", output);
            Assert.False(File.Exists(Path.Combine(folder, "out.config")));
        }
    }
}
