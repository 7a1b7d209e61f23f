using System.IO;
using System.Linq;
using Continua.Modules.Builds.Actions;
using Continua.Stepping.Common;
using Xunit;

namespace Continua.Tests.Actions
{
    public class FileActionTests
    {
        /// <summary>
        /// Each file's content is its own relative path, and missing folders are created first.
        /// </summary>
        private static StageRunner Workspace(params string[] files)
        {
            var stage = new StageRunner();
            foreach (var file in files)
            {
                var path = Path.Combine(stage.WorkspacePath, file);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, file);
            }
            return stage;
        }

        private static string[] FilesUnder(StageRunner stage, string folder)
        {
            var root = Path.Combine(stage.WorkspacePath, folder);
            return Directory.Exists(root)
                ? Directory.GetFiles(root, "*", SearchOption.AllDirectories).Select(f => f.Substring(root.Length + 1)).OrderBy(f => f).ToArray()
                : new string[0];
        }

        [Fact]
        public void CopyMovesAndDeletesTheMatchedFilesOfTheWorkspace()
        {
            var stage = Workspace("src/a.txt", "src/sub/b.txt", "src/sub/c.log", "src/skip.txt");

            var result = stage.Run(
                new FileCopyAction { Source = "src", FilePatterns = new[] { "**.txt", "-skip.txt" }, Destination = "out", FailIfNoFilesCopied = true },
                new FileMoveAction { Source = "out", FilePatterns = new[] { "sub/*.txt" }, Destination = "moved", FailIfNoFilesMoved = true },
                new FileDeleteAction { Directory = "src", FilePatterns = new[] { "**.log" } });

            Assert.True(result.Success, string.Join("\n", stage.Messages.Select(m => m.Text)));
            // After the copy, out held a.txt and sub/b.txt; skip.txt was excluded by "-skip.txt".
            // The move took sub/b.txt to moved/b.txt without the sub folder.
            Assert.Equal(new[] { "a.txt" }, FilesUnder(stage, "out"));
            Assert.Equal(new[] { "b.txt" }, FilesUnder(stage, "moved"));
            // The copy leaves its sources in place, and the delete matched only sub/c.log.
            Assert.Equal(new[] { "a.txt", "skip.txt", Path.Combine("sub", "b.txt") }, FilesUnder(stage, "src"));
        }

        [Theory]
        [InlineData(true, false, false)]
        [InlineData(false, true, true)]
        public void CopyOfNothingFailsOrWarnsAsAsked(bool failIfNoFilesCopied, bool success, bool warnings)
        {
            var stage = Workspace("src/a.txt");
            var copy = new FileCopyAction { Source = "src", FilePatterns = new[] { "*.dll" }, Destination = "out", FailIfNoFilesCopied = failIfNoFilesCopied };

            var result = stage.Run(copy);

            Assert.Equal(success, result.Success);
            Assert.Equal(warnings, result.HasWarnings);
            Assert.Equal(success ? SteppingActionResult.Warning : SteppingActionResult.Failure, copy.LatestExecution.Result);
            Assert.Contains("No files were copied", stage.Messages.Select(m => m.Text));
        }
    }
}
