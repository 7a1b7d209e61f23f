/*
 * Expands an Ant-style path pattern into pairs of directory and file name by walking the file
 * system. Expand resolves the pattern against the root. It then splits the pattern at the last
 * separator before the first wildcard into a fixed start and a filter, and ConvertAntToRegexString
 * turns the filter into a regular expression. Walk hands each path under the start to a callback,
 * which tests the part after the start and collects the matches. A pattern without wildcards
 * becomes one pair with no disk access.
 */
namespace Continua.Shared.Utils
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Security;
    using System.Text.RegularExpressions;

    public class AntPattern
    {
        /// <summary>
        /// Returning true for a directory skips its files but not its subdirectories; returning
        /// true for a file skips the rest of that directory's files.
        /// </summary>
        public delegate bool Walker(string path, bool isDir);

        private string _root;

        public AntPattern(string rootPath)
        {
            this._root = this.NormalizeDirectorySeparators(rootPath);
        }

        public IEnumerable<Pattern> Expand(string antPattern)
        {
            var result = new List<Pattern>();
            antPattern = this.NormalizeDirectorySeparators(antPattern);

            if (!PathUtilities.IsRooted(antPattern))
            {
                antPattern = PathUtilities.Combine(this._root, antPattern);
            }

            int globIndex = antPattern.IndexOfAny(new[] { '?', '*' });
            if (globIndex == -1)
            {
                //Potentially single file
                string path = Path.GetDirectoryName(antPattern);
                string fileName = Path.GetFileName(antPattern);
                // GetDirectoryName gives null for a root such as C:\ on Windows, so the whole
                // pattern is then used as the directory, with file name *.
                if (String.IsNullOrEmpty(path))
                {
                    path = antPattern;
                    fileName = "*";
                }

                var x = new Pattern(this.IncludeTrailingDirectorySeparator(path), fileName);
                result.Add(x);
                return result;
            }
            //There is a filter
            int startOfFilter = antPattern.LastIndexOf(Path.DirectorySeparatorChar, globIndex);
            // For C:\src\**\*.cs the wildcard is at index 7 and the separator before it at 6,
            // giving start C:\src\ and filter **\*.cs.
            var start = antPattern.Substring(0, startOfFilter + 1);
            var filter = antPattern.Substring(startOfFilter + 1);
            if (String.IsNullOrEmpty(filter))
            {
                filter = "**";
            }

            string regEx = ConvertAntToRegexString(filter);
            if (String.IsNullOrEmpty(regEx))
            {
                return result;
            }

            // ReSharper disable AccessToModifiedClosure
            var rx = new Regex(regEx, RegexOptions.IgnoreCase);
            // Matching uses the path relative to start: for filter *.cs the expression
            // ^([^\\/]*\.cs)$ accepts C:\src\a.cs, tested as a.cs, but not C:\src\sub\a.cs, tested
            // as sub\a.cs.
            this.Walk(
                start,
                (path, isDir) =>
                    {
                        if (!path.StartsWith(start))
                        {
                            return false;
                        }

                        string testPath = path.Substring(start.Length);
                        if (rx.IsMatch(testPath))
                        {
                            // A matching directory stands for all its files as the pair (dir\, *);
                            // returning true stops Walk from also listing those files one by one.
                            if (isDir)
                            {
                                result.Add(new Pattern(this.IncludeTrailingDirectorySeparator(path), "*"));
                                return true;
                            }

                            result.Add(
                                new Pattern(
                                    this.IncludeTrailingDirectorySeparator(Path.GetDirectoryName(path)),
                                    Path.GetFileName(path)));
                        }

                        return false;
                    });

            // ReSharper restore AccessToModifiedClosure
            return result;
        }

        private string IncludeTrailingDirectorySeparator(string path)
        {
            if (path[path.Length - 1] != Path.DirectorySeparatorChar)
            {
                path = path + Path.DirectorySeparatorChar;
            }

            return path;
        }

        private string NormalizeDirectorySeparators(string path)
        {
            //This function changes all the / to \
            return path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Rewrites the escaped filter in steps. Separators become /, then the ** forms are
        /// replaced while / still marks segment edges, then / is made to match either separator.
        /// Only last do * and ? become wildcards that stop at a separator, since running those
        /// first would split ** into two single-segment wildcards. An empty filter gives null.
        /// </summary>
        public static string ConvertAntToRegexString(string antFilter)
        {
            if (String.IsNullOrEmpty(antFilter))
            {
                return null;
            }

            string regex = Regex.Escape(antFilter);
            regex = Regex.Replace(regex, @"(\\\\|/)", @"/");

            // A leading ** alone or before a separator matches anything, so ** yields ^(.*)$.
            regex = Regex.Replace(regex, @"^\\\*\\\*($|/)", @".*");

            regex = Regex.Replace(regex, @"(?<c>[^/])\\\*/\\\*\\\*/?$", @"${c}.*");
            regex = Regex.Replace(regex, @"/\\\*\\\*/?$", @"(/.+)*");
            regex = Regex.Replace(regex, @"/\\\*\\\*/?$", @"(/[^;]+)*;");

            regex = Regex.Replace(regex, @"(?<!(\\\*))\\\*/\\\*\\\*/(\\\*)?(?!(\\\*))", @"[^/]*/.*");

            regex = Regex.Replace(regex, @"(?<!(\\\*))/\\\*\\\*/(\\\*)(?!(\\\*))", @"/.*");

            regex = Regex.Replace(regex, @"(?<!(\\\*))/\\\*\\\*/(?!(\\\*))", @"/(.*/)*");

            regex = Regex.Replace(regex, @"(?<c>/?)\\\*\\\*", @"${c}.*");

            regex = Regex.Replace(regex, @"^/", @"/?");

            regex = Regex.Replace(regex, @"/", @"(\\|/)");
            regex = Regex.Replace(regex, @"\[\^\\\\\]", @"[^\\/]");

            regex = regex.Replace(@"\*", @"[^\\/]*");

            regex = regex.Replace(@"\?", @"[^\\/]");

            // Each ; separates alternatives, so a;b ends as ^((a)|(b))$.
            if (regex.Contains(";"))
            {
                regex = String.Format("({0})", regex.Replace(";", ")|("));
            }

            regex = String.Format("^({0})$", regex);

            return regex;
        }

        /// <summary>
        /// Visits the directory first, then its files unless the walker returned true for the
        /// directory, then recurses into each subdirectory. A listing that fails for lack of access
        /// rights, or because the directory was removed meanwhile, is treated as empty.
        /// </summary>
        protected virtual void Walk(string path, Walker walker)
        {
            if (!walker(path, true))
            {
                IEnumerable<string> files = new string[0];
                try
                {
                    files = Directory.GetFiles(path, "*", SearchOption.TopDirectoryOnly);
                }
                catch (SecurityException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
                catch (DirectoryNotFoundException) //Race condition
                {
                }

                foreach (string file in files)
                {
                    if (walker(file, false))
                    {
                        break;
                    }
                }
            }

            {
                IEnumerable<string> directories = new string[0];
                try
                {
                    directories = Directory.GetDirectories(path, "*", SearchOption.TopDirectoryOnly);
                }
                catch (SecurityException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
                catch (DirectoryNotFoundException) //Race condition
                {
                }

                foreach (string directory in directories)
                {
                    this.Walk(directory, walker);
                }
            }
        }
    }
}
