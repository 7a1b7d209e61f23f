using Continua.Shared.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Continua.Shared.Utils
{
    public class DirectoryHashGenerator
    {
        private class FileEntry
        {
            public FileEntry(string fullPath, string relativeFolder)
            {
                FullPath = fullPath;
                RelativeFolder = relativeFolder;
            }
            public string FullPath { get; }
            public string RelativeFolder { get; } // path relative to the root, e.g. "Folder1/Folder2/file.exe" or "file.exe" at root
        }

        /// <summary>
        /// Convert Ant-style patterns to regex matching.
        /// Key points:
        /// - '/' is normalized (caller should convert '\' -> '/')
        /// - '**' matches any number of path segments
        /// - '**/' matches zero or more segments and requires a trailing '/'
        /// </summary>
        private static Regex GlobToRegex(string glob)
        {
            string g = glob.Replace('\\', '/').Trim();

            // normalize leading ./ or /
            if (g.StartsWith("./")) g = g.Substring(2);
            else if (g.StartsWith("/")) g = g.Substring(1);

            try
            {

                // Escape regex meta-characters but keep wildcards we'll replace manually.
                // We'll use a placeholder for '/' so replacements like "X/**/" are easier.
                string pattern = Regex.Escape(g)
                    .Replace("/", "§")                             // path sep placeholder
                    .Replace(@"\*\*§", "(.*[/\\\\])?")              // 'dir/**/' -> optional 'anything followed by sep'
                    .Replace(@"§\*\*", @"([/\\].*)?")              // '/**' at end -> optional '/anything'
                    .Replace(@"\*\*", ".*")                          // leftover '**'
                    .Replace(@"\*", @"[^/\\]*")                    // '*' within one segment
                    .Replace(@"\?", ".")                             // '?' any single char
                    .Replace("§", @"[/\\]");                       // restore path separators

                // Build final regex; anchor both ends; case-insensitive is often handy for Windows.
                return new Regex("^" + pattern + "$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            }
            catch (ArgumentException ex)
            {
                throw new InvalidOperationException($"Invalid glob pattern: {glob}", ex);
            }
        }

        private static List<Regex> GetNormalisedExcludeRegexs(string rootDirectory, HashSet<string> excludeSet)
        {
            List<Regex> excludeRegexes = new List<Regex>();

            foreach (string exclude in excludeSet)
            {
                string normalizedExclude = string.Empty;
                if (Path.IsPathRooted(exclude))
                {
                    string full = Path.GetFullPath(exclude);
                    string rel = PathUtilities.GetRelativePath(rootDirectory, full, true).Replace(Path.DirectorySeparatorChar, '/');

                    // if it lives inside root -> use it relative to root;
                    // otherwise leave the exclude empty.
                    if (!rel.StartsWith(".."))
                    {
                        normalizedExclude = rel;
                    }

                }
                else
                {
                    normalizedExclude = exclude;
                 
                }
                Regex rx = GlobToRegex(normalizedExclude);
                excludeRegexes.Add(rx);
            }
            return excludeRegexes;
        }

        private string ComputeHashForFiles(List<FileEntry> files)
        {
            if (files.Count == 0)
                return null;

            string[] perFileLines = new string[files.Count];

            var parallelOptions = new ParallelOptions
            {
                MaxDegreeOfParallelism = Environment.ProcessorCount
            };

            Parallel.ForEach(files.Select((File, Index) => (File, Index)), parallelOptions, indexedFile =>
            {
                string fileHexHash = string.Empty;
                FileEntry file = indexedFile.File;
                try
                {
                    using (FileStream fs = File.OpenRead(file.FullPath))
                    using (SHA256 sha = SHA256.Create())
                    {
                        byte[] fileHash = sha.ComputeHash(fs);
                        fileHexHash = fileHash.ToHex();
                    }

                }
                catch (Exception)
                {
                    throw;
                }

                perFileLines[indexedFile.Index] = $"{file.RelativeFolder}:{fileHexHash}";

            });

            string combined = string.Join("\n", perFileLines);
            byte[] combinedBytes = _encoding.GetBytes(combined);

            using (SHA256 sha = SHA256.Create())
            {
                string finalHex = sha.ComputeHash(combinedBytes).ToHex();
                return $"SHA256:{finalHex}";
            }

        }

        private readonly UTF8Encoding _encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

        public FuncResult<Dictionary<string, string>> ComputeHash(string rootDirectory, HashSet<string> excludeSet)
        {
            FuncResult<Dictionary<string, string>> result = new FuncResult<Dictionary<string, string>>();
            try
            {
                if (!Directory.Exists(rootDirectory))
                {
                    result.ErrorMessage = $"Root directory does not exist: {rootDirectory}";
                    return result;
                }

                List<Regex> excludeRegexes = GetNormalisedExcludeRegexs(rootDirectory, excludeSet);

                // Enumerate all files under rootDirectory, filter by exclude patterns,
                // and capture:
                //  - FullPath
                //  - RelativeFolder, the path relative to rootDirectory (e.g. "Folder1/Folder2/file.exe")
                List<FileEntry> files = Directory
                    .EnumerateFiles(rootDirectory, "*", SearchOption.AllDirectories)
                    .Select(f => new FileEntry(f, PathUtilities.GetRelativePath(rootDirectory, f, true).Replace(Path.DirectorySeparatorChar, '/')))
                    .Where(f =>
                    {
                        return !IsExcluded(f.RelativeFolder);
                        bool IsExcluded(string relativePath)
                        {
                            return !string.IsNullOrWhiteSpace(relativePath) && excludeRegexes.Any(rx => rx.IsMatch(relativePath));
                        }

                    })
                    // Deterministic order to make results stable
                    .OrderBy(x => x.RelativeFolder, StringComparer.Ordinal)
                    .ToList();

                if (files.Count == 0)
                {
                    // Return empty dictionary instead of success with error message
                    result.Value = new Dictionary<string, string>();

                    return result;
                }

                // Group by top-level folder name. Root-level becomes "<root>".
                var byTopLevel = files.GroupBy(f => 
                    {
                        // x.RelativeFolder e.g. "MyFolder/Sub/file.txt" -> "MyFolder"
                        int slash = f.RelativeFolder.IndexOf('/');

                        if (slash == -1)
                        {
                            return "<root>";
                        }
                        return f.RelativeFolder.Substring(0, slash);
                    });

                Dictionary<string, string> digests = new Dictionary<string, string>();

                // Compute per-folder hashes (order stable by folder name)
                foreach (var grp in byTopLevel.OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    List<FileEntry> entriesForFolder = grp.ToList();
                    string folderHash = ComputeHashForFiles(entriesForFolder);
                    if (folderHash != null)
                    {
                        digests[grp.Key] = folderHash;
                    }
                }

                result.Value = digests;
                return result;

            }
            catch (IOException ioEx)
            {
                result.ErrorMessage = string.Format("I/O error computing source hash: {0}", ioEx);
                
                return result;
            }
            catch (UnauthorizedAccessException uaEx)
            {
                result.ErrorMessage = string.Format("Access denied computing source hash: {0}", uaEx);
                
                return result;
            }
            catch (Exception ex)
            {
                result.ErrorMessage = string.Format("Unexpected error computing source hash: {0}", ex);
                return result;
            }
        }
    }
}
