/*
 * Turns an artifact stream into an HTML page according to the artifact rule's viewer type.
 * GetOutput compares the type with the entries of ArtifactRuleMessage.ViewerTypes: the image
 * viewer wraps viewUrl in an img page, and the NUnit viewer parses the stream as XML and hands it
 * to NUnitResults for a table. Any other type gets a short text message.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml.Linq;
using Continua.Modules.Builds.Common;

namespace Continua.Web.Builds.FileViewers
{
    /// <summary>
    /// Shows an artifact in the browser as its artifact rule's viewer type asks: an image in a
    /// page, or NUnit results as a table.
    /// </summary>
    public static class FileViewer
    {
        public static string GetOutput(Guid artifactId, Stream input, string viewerType, string viewUrl, out string contentType, out string viewerFilename)
        {
            contentType = "text/html";
            // The page name comes from the artifact id, so each artifact gets its own file; the id
            // is written in the Guid's default hyphenated form between "output" and ".html".
            viewerFilename = string.Format("output{0}.html", artifactId);

            // This is an exact, case-sensitive string match, so a viewer type that differs only in
            // case falls through to the "No viewer" message.
            if (viewerType == ArtifactRuleMessage.ViewerTypes[ArtifactViewerTypes.Image])
            {
                return string.Format("<html><body><img src=\"{0}\" alt=\"\" /></body></html>", HttpUtility.HtmlAttributeEncode(viewUrl));
            }

            if (viewerType == ArtifactRuleMessage.ViewerTypes[ArtifactViewerTypes.Nunit])
            {
                // XDocument.Load reads the whole stream, and malformed XML throws out of
                // GetOutput.
                return NUnitResults(XDocument.Load(input));
            }

            // This text still goes out as text/html under the same file name.
            return "No viewer found for this file type";
        }

        /// <summary>
        /// One row per test case, from NUnit 2 (time) or NUnit 3 (duration) result files.
        /// </summary>
        private static string NUnitResults(XDocument results)
        {
            var html = new StringBuilder("<html><body><table><tr><th>Test</th><th>Result</th><th>Time (s)</th></tr>");
            foreach (var testCase in results.Descendants("test-case"))
            {
                // A missing result attribute becomes an empty string, so ToLowerInvariant cannot
                // throw and the row's class is left empty.
                var result = (string)testCase.Attribute("result") ?? string.Empty;
                // Only the first message element under the test case is shown, after the result.
                var message = testCase.Descendants("message").Select(m => m.Value).FirstOrDefault();
                html.AppendFormat("<tr class=\"{0}\"><td>{1}</td><td>{2}</td><td>{3}</td></tr>",
                    HttpUtility.HtmlAttributeEncode(result.ToLowerInvariant()),
                    HttpUtility.HtmlEncode((string)testCase.Attribute("fullname") ?? (string)testCase.Attribute("name")),
                    HttpUtility.HtmlEncode(string.IsNullOrEmpty(message) ? result : result + ": " + message),
                    HttpUtility.HtmlEncode((string)testCase.Attribute("duration") ?? (string)testCase.Attribute("time")));
            }

            return html.Append("</table></body></html>").ToString();
        }
    }
}
