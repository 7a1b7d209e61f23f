/*
 * Turns Subversion externals definitions into objects that hold the external URL, an optional
 * revision, the local checkout path and the repository folder that owns the definition. ParseXml
 * reads XML property output, walks each properties/target element and passes every property's
 * text, along with the target's path attribute, to Parse. Parse splits that text into lines and
 * hands each one to ParseLine. ParseLine matches the line against one combined regex that is built
 * once and cached in a static field, normalises the folder and local path, and expands relative
 * URLs through ExpandRelativeExternalUrl. The computed properties and ToString rebuild URLs and a
 * definition line from the stored parts.
 */
using Continua.Modules.Builds.Repositories.Exceptions;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
namespace Continua.Modules.Builds.Repositories.PlugIns
{
    public class SubversionExternal
    {
        /// <summary>
        /// The whole group is optional, so lines with no leading "folder - " prefix still match,
        /// and repoFolder is then empty.
        /// </summary>
        const String repositoryFolderPattern = @"((?<repoFolder>[^\s]+)\s+\-\s+)?";
        const String revisionPattern = @"-r\s*(?<revision>\d+)";
        const String pegRevisionPattern = @"@(?<revision>\d+)";
        /// <summary>
        /// "https*" accepts both http and https.
        /// </summary>
        const String schemePattern = @"(https*|file|svn|svn\+ssh)://";
        /// <summary>
        /// The local path is greedy, so in the path-first forms it backtracks only as far as the
        /// last whitespace that is followed by a URL.
        /// </summary>
        const String localPathPattern = @"(?<localpath>.*)";
        const String spacePattern = @"\s+";
        const String startPattern = @"^";
        const String endPattern = @"$";

        static Regex regEx;
        /// <summary>
        /// Anchored at the start so that it only detects a folder that still begins with a full
        /// URL.
        /// </summary>
        static Regex schemeRegEx = new Regex("^" + schemePattern, RegexOptions.IgnoreCase);

        /// <summary>
        /// Instances are created only by ParseLine, which supplies -1 as the revision when none was
        /// given.
        /// </summary>
        private SubversionExternal(int revision, string url, string localpath, string repositoryFolder, String repositoryBaseUrl)
        {
            this.Revision = revision;
            ExternalUrl = url;
            LocalPath = localpath;
            RepositoryRelativeFolder = repositoryFolder;
            RepositoryBaseUrl = repositoryBaseUrl;
        }

        /// <summary>
        /// All five alternatives start at ^, so the first one in the finalPattern order that
        /// matches wins. Group names repeat across the alternatives, and the groups hold the values
        /// of whichever alternative matched.
        /// </summary>
        private static Regex BuildRegEx()
        {
            if (regEx == null)
            {
                // Forms that put the URL first also accept relative URLs ("../", "^/", "/"). Forms
                // that put the local path first require a scheme URL.
                String urlPattern = @"(?<url>" + schemePattern + @"[^\s]+)";
                String baseUrlPattern = @"(?<url>(" + schemePattern + @"|\.\./|\^/|/)[^\s]+)";

                String pegUrlPattern = baseUrlPattern + pegRevisionPattern;
                String p1 = startPattern +
                            repositoryFolderPattern +
                            baseUrlPattern + spacePattern +
                            localPathPattern +
                            endPattern;

                String p2 = startPattern +
                            repositoryFolderPattern +
                            revisionPattern + spacePattern +
                            baseUrlPattern + spacePattern +
                            localPathPattern +
                            endPattern;

                String p3 = startPattern +
                            repositoryFolderPattern +
                            pegUrlPattern + spacePattern +
                            localPathPattern +
                            endPattern;

                String p4 = startPattern +
                            repositoryFolderPattern +
                            localPathPattern + spacePattern +
                            urlPattern +
                            endPattern;

                String p5 = startPattern +
                            repositoryFolderPattern +
                            localPathPattern + spacePattern +
                            revisionPattern + spacePattern +
                            urlPattern +
                            endPattern;

                String finalPattern = String.Format("{0}|{1}|{2}|{3}|{4}", p3, p2, p1, p5, p4);


                regEx = new Regex(finalPattern, RegexOptions.IgnoreCase);
            }
            return regEx;
        }

        /// <summary>
        /// Malformed XML raises UnexpectedApplicationOutputException carrying the raw output. A
        /// document with no targets returns an empty list, and a target that has no path attribute
        /// or no property children is skipped.
        /// </summary>
        public static List<SubversionExternal> ParseXml(string output, string repoUrl, string repositoryRelativeUrl)
        {
            Log.Write.Debug("SubversionExternal: Parse -> Start. repoUrl: {0} output: {1}", repoUrl, output);
            List<SubversionExternal> externals = new List<SubversionExternal>();
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.Load(new System.IO.StringReader(output));
            }
            catch (XmlException x)
            {
                Log.Write.Debug("SubversionExternal: Parse -> Throwing exception while loading XML doc: {0}.", x.Message);
                throw new UnexpectedApplicationOutputException("Unexpected output received from subversion.", x, output);
            }
            var targetNodes = doc.SelectNodes("properties/target");
            if (targetNodes == null || targetNodes.Count < 1)
            {
                Log.Write.Debug("SubversionExternal: Parse -> no target nodes found in XML doc");
                return externals;
            }

            Log.Write.Debug("SubversionExternal: Parse -> {0} target nodes found in XML doc", targetNodes.Count);

            foreach (XmlNode node in targetNodes)
            {
                if (node.Attributes == null)
                {
                    Log.Write.Debug("SubversionExternal: Parse -> skipping target as attributes are missing");
                    continue;
                }
                var pathAttr = node.Attributes["path"];
                if (pathAttr == null)
                {
                    Log.Write.Debug("SubversionExternal: Parse -> skipping target as path attribute is missing");
                    continue;
                }

                // The target's path overrides any "folder - " prefix inside the property lines.
                var repoFolder = pathAttr.Value;
                var propNodes = node.SelectNodes("property");
                if (propNodes == null || propNodes.Count < 1)
                {
                    Log.Write.Debug("SubversionExternal: Parse -> skipping target as no property nodes found");
                    continue;
                }

                foreach (XmlNode prop in propNodes)
                {
                    // A single property's text can contain several definitions, one per line.
                    var e = Parse(prop.InnerText, repoUrl, repositoryRelativeUrl, repoFolder);
                    externals.AddRange(e);
                }
            }

            return externals;
        }

        public static List<SubversionExternal> Parse(string externalPropertyText, string repoUrl, string repositoryRelativeUrl, string targetPath = null)
        {
            var externals = new List<SubversionExternal>();

            // Splitting on "\n" and "\r" separately turns "\r\n" into an empty entry, which
            // RemoveEmptyEntries drops along with blank lines. Any remaining line that does not
            // match makes ParseLine throw, and that aborts the whole parse.
            var lines = externalPropertyText.Split(new String[] { "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var line in lines)
            {
                Log.Write.Debug("SVN: Externals.Parse -> Parsing line: {0}", line);
                externals.Add(ParseLine(line, repoUrl, repositoryRelativeUrl, targetPath));
            }

            Log.Write.Debug("SVN: Externals.Parse -> End");
            return externals;
        }

        static string ExpandRelativeExternalUrl(String repositoryBaseUrl, String relativeExternalUrl)
        {
            try
            {
                var repoUri = new Uri(repositoryBaseUrl);
                string baseUrl;

                if (relativeExternalUrl.StartsWith("//"))
                {
                    //The external URL must use the same scheme (eg: https) as the base repo url
                    relativeExternalUrl = relativeExternalUrl.Substring(2);
                    baseUrl = repoUri.GetLeftPart(UriPartial.Scheme);
                }
                else
                {
                    if (relativeExternalUrl.StartsWith("/"))
                    {
                        //The external URL is relative to the root of the repository server
                        relativeExternalUrl = relativeExternalUrl.Substring(1);
                        repoUri = new Uri(repoUri.GetLeftPart(UriPartial.Authority));
                    }

                    // After a leading "/" has been handled, repoUri is just the server root. Its
                    // Segments length is then 1, so any "../" is stripped without moving up a
                    // level.
                    if (relativeExternalUrl.StartsWith("^/"))
                    {
                        //The external URL is relative to the repository base url
                        relativeExternalUrl = relativeExternalUrl.Substring(2);
                    }

                    //The external URL starts with '..'
                    while (relativeExternalUrl.StartsWith("../"))
                    {
                        //Strip off a '../' from the relative external url
                        relativeExternalUrl = relativeExternalUrl.Substring(3);

                        //Move the repoUri up a level in the heirarchy of the url
                        if (repoUri.Segments.Length > 1)
                            repoUri = new Uri(repoUri.AbsoluteUri.Remove(repoUri.AbsoluteUri.Length - repoUri.Segments.Last().Length));
                    }
                    // Each "../" removed above also drops the last segment of repoUri, for as long
                    // as at least one path segment remains.
                    baseUrl = repoUri.AbsoluteUri;
                }

                var url = String.Concat(baseUrl.AddTrailingPathDelimiter("/"), relativeExternalUrl.RemoveLeadingPathDelimiter());
                var newUri = new Uri(url);
                return newUri.AbsoluteUri;
            }
            catch (Exception e)
            {
                // Any failure, such as a Uri constructor exception, returns the relative URL
                // unexpanded, and the caller stores it as the external URL.
                Log.Write.Error("Error parsing repository url: {0}", e.Message);

                //for some reason couldn't parse the url, just return the relative external url as is - SubVersion (and .NET) can both handle a variety of odd urls
                return relativeExternalUrl;
            }
        }

        /// <summary>
        /// "|" is replaced by ":" in both the base URL and the external URL before use. The base
        /// URL is escaped here, so the prefix comparison on the folder uses the escaped form.
        /// </summary>
        public static SubversionExternal ParseLine(string line, string repositoryBaseUrl, string repositoryRelativeUrl, String repoFolder = null)
        {
            repositoryBaseUrl = repositoryBaseUrl.Replace("|", ":");
            repositoryBaseUrl = Uri.EscapeUriString(repositoryBaseUrl);
            repositoryRelativeUrl = Uri.EscapeUriString(repositoryRelativeUrl);
            Regex regEx = SubversionExternal.BuildRegEx();
            Match m = regEx.Match(line);
            if (m.Success)
            {
                // When the matched alternative has no revision, the group is empty, TryParse
                // fails, and -1 is stored to mean "no revision". ToString relies on that value.
                var revisionStr = m.Groups["revision"].Value;
                Int32 revisionNo;
                if (!(Int32.TryParse(revisionStr, out revisionNo)))
                    revisionNo = -1;

                var localPath = m.Groups["localpath"].Value;

                // A caller-supplied folder, such as the XML target path, takes precedence. A blank
                // folder falls back to repositoryRelativeUrl.
                if (repoFolder == null)
                {
                    var gr = m.Groups["repoFolder"];
                    repoFolder = (gr == null ? null : gr.Value);
                }

                if (String.IsNullOrWhiteSpace(repoFolder))
                {
                    repoFolder = repositoryRelativeUrl;
                }

                //This is not an external url, it is a full url on the repository - strip the repo part of the URL
                if (repoFolder.StartsWith(repositoryBaseUrl, StringComparison.InvariantCultureIgnoreCase))
                    repoFolder = repoFolder.Substring(repositoryBaseUrl.Length);

                var scheme = schemeRegEx.Match(repoFolder);
                //if a scheme still remains, the folder is fully qualified and not under the repository
                if (scheme.Success)
                {
                    throw new SubversionException(String.Format("External target folder '{0}' is not under repository folder '{1}'", repoFolder, repositoryBaseUrl));
                }

                // The stored folder is wrapped in "/" on both sides.
                repoFolder = repoFolder.AddBothPathDelimiters("/");

                // An escaped \" is parked as a placeholder so that stripping bare quotes does not
                // remove it, and is then restored as a literal quote. Examples: 'my lib' becomes
                // my lib, and a\"b becomes a"b. "\ " becomes a plain space.
                localPath = localPath.Replace("\\\"", "{quote}");
                localPath = localPath.Replace("'", "");
                localPath = localPath.Replace("\"", "");
                localPath = localPath.Replace("{quote}", "\"");
                localPath = localPath.Replace("\\ ", " ");

                var eurl = m.Groups["url"].Value;
                eurl = eurl.Replace("|", ":");

                // Only relative-looking URLs are expanded. Scheme URLs are kept as written.
                if (eurl.StartsWith("/") || eurl.StartsWith("^") || eurl.StartsWith(".."))
                {
                    eurl = ExpandRelativeExternalUrl(repositoryBaseUrl, eurl);
                }

                return new SubversionExternal(revisionNo, eurl.Trim(), localPath.Trim(), repoFolder, repositoryBaseUrl);
            }
            // A line that matches no alternative is rejected here.
            throw new ArgumentOutOfRangeException("line", "A line in externals was not parsable : " + line);
        }

        /// <summary>
        /// A value of -1 means no revision or peg revision was given.
        /// </summary>
        public Int32 Revision { get; set; }

        public string ExternalUrl { get; private set; }

        public string RepositoryRelativeFolder { get; private set; }

        public string RepositoryBaseUrl { get; private set; }

        public string LocalPath { get; private set; }

        public string RepositoryFolderUrl
        {
            get
            {
                if (String.IsNullOrEmpty(RepositoryBaseUrl))
                    return RepositoryBaseUrl;

                // Reading this property replaces a null folder with "", which is a side effect on
                // the stored value.
                if (RepositoryRelativeFolder == null) RepositoryRelativeFolder = "";

                return String.Concat(
                    RepositoryBaseUrl.RemoveTrailingPathDelimiter("/"),
                    RepositoryRelativeFolder.AddBothPathDelimiters("/"));


            }
        }

        /// <summary>
        /// The folder is forced to a single leading "/" and no trailing "/", and the local path is
        /// slash-wrapped and escaped, so /trunk/ and "my lib" give /trunk/my%20lib/.
        /// </summary>
        public string LocalPathRelativeToRepository
        {
            get
            {
                if (LocalPath == null) LocalPath = "";
                if (RepositoryRelativeFolder == null) RepositoryRelativeFolder = "";

                return String.Concat(
                    RepositoryRelativeFolder.RemoveTrailingPathDelimiter("/").AddLeadingPathDelimiter("/"),
                    Uri.EscapeUriString(LocalPath.AddBothPathDelimiters("/")));
            }
        }

        /// <summary>
        /// Produces the prefixed definition form "folder - [-r N] url 'path'". The -r part is
        /// written only when a revision is set.
        /// </summary>
        public override string ToString()
        {
            if (Revision != -1)
            {
                return String.Format("{0} - -r {1} {2} '{3}'", RepositoryFolderUrl, Revision, ExternalUrl, LocalPath);
            }
            else
            {
                return String.Format("{0} - {1} '{2}'", RepositoryFolderUrl, ExternalUrl, LocalPath);
            }
        }
    }
}
