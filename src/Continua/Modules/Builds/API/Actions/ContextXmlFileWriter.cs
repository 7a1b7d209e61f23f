/*
 * Serializes the current build's data from an IBuildSteppingContext into an indented XML "context"
 * file at a given path, overwriting any file already there. The single public static method opens
 * the file, writes the root and a "build" element, then calls private helpers in a fixed order:
 * changesets inside "build", and repositories and agent properties after it. Each helper opens one
 * wrapper element, writes a "count" attribute from the same collection it then iterates, and
 * closes its wrapper. Most values go out as attributes, with null strings replaced by empty ones
 * so that no attribute is dropped.
 */
using Alphaleonis.Win32.Filesystem;

using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Stepping.Common;

using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Permissions;
using System.Xml;

namespace Continua.Modules.Builds.API.Actions
{
    /// <summary>
    /// This class is responsible for generating the Context XML file that can either be provided to external build agents via a command line
    /// argument, or during a build an XmlModifier can be used to modify or extend the file with additional information.
    /// </summary>
    public class ContextXmlFileWriter
    {
        /// <summary>
        /// Generates an instance of the Context Xml file.
        /// </summary>
        /// <param name="context"></param>
        public static void GenerateContextFile(IBuildSteppingContext context, string filename)
        {
            // Only an existing file needs preparing, because FileMode.Create below makes a new
            // file when none is there.
            if (Alphaleonis.Win32.Filesystem.File.Exists(filename))
            {
                // Resetting the attributes to Normal clears flags such as read-only, which would
                // otherwise make the overwriting open fail.
                Alphaleonis.Win32.Filesystem.File.SetAttributes(filename, FileAttributes.Normal);
                FileIOPermission permission = new FileIOPermission(FileIOPermissionAccess.AllAccess, filename);
                // A code access security demand throws a SecurityException when the callers lack
                // full access to this path, so the file is left untouched.
                permission.Demand();
            }

            // FileMode.Create truncates an existing file to zero length, so nothing from an
            // earlier run survives in it.
            using (FileStream stream = Alphaleonis.Win32.Filesystem.File.Open(filename, FileMode.Create, FileAccess.Write))
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;

                using (XmlWriter xmlWriter = XmlWriter.Create(stream, settings))
                {
                    xmlWriter.WriteStartDocument();
                    xmlWriter.WriteStartElement("context");
                    // The fixed version pair "1"/"0" tells readers to expect this attribute-based
                    // layout.
                    xmlWriter.WriteAttributeString("context-major-version", "1");
                    xmlWriter.WriteAttributeString("context-minor-version", "0");
                    // The build version goes through an extension helper that also receives
                    // "unknown" as an extra argument, not through the writer's own method.
                    XmlWriterBuilderExtensions.WriteAttributeString(xmlWriter, "version", context.Build.Version, "unknown");

                    // "build" stays open until its WriteEndElement below, so changesets,
                    // configuration and project all end up nested inside it.
                    xmlWriter.WriteStartElement("build");
                    xmlWriter.WriteAttributeString("id", context.Build.Id.ToString());
                    xmlWriter.WriteAttributeString("build-number", context.Build.BuildNumber.ToString(CultureInfo.InvariantCulture));
                    // A null Elapsed gives an empty attribute. Otherwise the TimeSpan default
                    // format is used, so 90 seconds becomes "00:01:30".
                    xmlWriter.WriteAttributeString("elapsed", context.Build.Elapsed.HasValue ? context.Build.Elapsed.ToString() : string.Empty);
                    xmlWriter.WriteAttributeString("has-new-changes", context.Build.HasNewChanges.ToString(CultureInfo.InvariantCulture));
                    // Invariant culture keeps the text the same whatever the agent machine's
                    // regional settings are.
                    xmlWriter.WriteAttributeString("started-at", context.Build.Started.ToString(CultureInfo.InvariantCulture));
                    xmlWriter.WriteAttributeString("time-on-queue", context.Build.TimeOnQueue.ToString(CultureInfo.InvariantCulture));

                    string workspacePath = context.GetWorkspacePath();
                    // A null workspace path is written as an empty string rather than leaving the
                    // attribute out.
                    xmlWriter.WriteAttributeString("workspace-path", workspacePath ?? string.Empty);
                    xmlWriter.WriteAttributeString("started-by", context.Build.StartedBy ?? string.Empty);
                    xmlWriter.WriteAttributeString("started-from-ip-address", context.Build.StartedFromIPAddress ?? string.Empty);

                    // changesets
                    WriteChangesets(context, xmlWriter);

                    // configuration
                    if (context.Build.Configuration != null)
                    {
                        xmlWriter.WriteStartElement("configuration");
                        xmlWriter.WriteAttributeString("id", context.Build.Configuration.Id.ToString());
                        xmlWriter.WriteAttributeString("name", context.Build.Configuration.Name ?? string.Empty);
                        xmlWriter.WriteEndElement();
                    }

                    // project
                    if (context.Build.Project != null)
                    {
                        xmlWriter.WriteStartElement("project");
                        xmlWriter.WriteAttributeString("id", context.Build.Project.Id.ToString());
                        xmlWriter.WriteAttributeString("name", context.Build.Project.Name ?? string.Empty);
                        xmlWriter.WriteAttributeString("slug", context.Build.Project.Slug ?? string.Empty);
                        xmlWriter.WriteEndElement();
                    }
                    // Closes "build". Repositories and agent properties that follow are its
                    // siblings under "context".
                    xmlWriter.WriteEndElement();

                    // Write out the repositories
                    WriteBuildRepositories(context, xmlWriter);

                    // Write out any agent properties
                    WriteAgentProperties(context, xmlWriter);

                    // WriteEndDocument also closes the still-open "context" root, which has no
                    // explicit WriteEndElement.
                    xmlWriter.WriteEndDocument();
                    // Flushes buffered output while the stream is still open. Both using blocks
                    // then dispose the writer and the stream.
                    xmlWriter.Flush();
                }
            }
        }

        private static void WriteAgentProperties(IBuildSteppingContext context, XmlWriter xmlWriter)
        {
            // Writes an "agent-properties" element with one "agent-property" child per property.
            // An empty collection still gives the element, with count "0".
            xmlWriter.WriteStartElement("agent-properties");
            xmlWriter.WriteAttributeString("count", context.AgentProperties.Count.ToString(CultureInfo.InvariantCulture));

            foreach (var property in context.AgentProperties)
            {
                xmlWriter.WriteStartElement("agent-property");
                xmlWriter.WriteAttributeString("name", property.PropertyName ?? string.Empty);
                xmlWriter.WriteAttributeString("namespace", property.Namespace ?? string.Empty);
                xmlWriter.WriteAttributeString("is-user-supplied", property.IsUserCreated.ToString(CultureInfo.InvariantCulture));
                // PropertyType is written as the text its ToString returns.
                xmlWriter.WriteAttributeString("type", property.PropertyType.ToString());
                // The value becomes the element's text content. WriteString escapes characters
                // such as "<" and "&".
                xmlWriter.WriteString(property.Value ?? string.Empty);
                xmlWriter.WriteEndElement();
            }

            xmlWriter.WriteEndElement();
        }

        private static void WriteBuildRepositories(IBuildSteppingContext context, XmlWriter xmlWriter)
        {
            // Writes one "build-repository" element per repository, with each field as an
            // attribute, under a wrapper whose count matches the loop.
            xmlWriter.WriteStartElement("build-repositories");
            xmlWriter.WriteAttributeString("count", context.BuildRepositories.Count.ToString(CultureInfo.InvariantCulture));

            foreach (IRepositoryInfo repository in context.BuildRepositories)
            {
                xmlWriter.WriteStartElement("build-repository");
                xmlWriter.WriteAttributeString("name", repository.Name ?? string.Empty);
                xmlWriter.WriteAttributeString("branch-display-name", repository.BranchDisplayName ?? string.Empty);
                xmlWriter.WriteAttributeString("branch", repository.Branch ?? string.Empty);
                xmlWriter.WriteAttributeString("type", repository.RepositoryType ?? string.Empty);
                xmlWriter.WriteAttributeString("url", repository.RepositoryUrl ?? string.Empty);
                xmlWriter.WriteEndElement();
            }

            xmlWriter.WriteEndElement();
        }

        private static void WriteChangesets(IBuildSteppingContext context, XmlWriter xmlWriter)
        {
            // Each "changeset" element gets its scalar fields as attributes, then "repository",
            // "branch" and "changeset-user" children, then the "files" and "issues" lists, in that
            // order.
            xmlWriter.WriteStartElement("changesets");
            xmlWriter.WriteAttributeString("count", context.Build.Changesets.Count.ToString(CultureInfo.InvariantCulture));

            foreach (IChangesetInfo changeset in context.Build.Changesets)
            {
                xmlWriter.WriteStartElement("changeset");
                // A multi-line comment kept as an attribute is normalized by XML attribute rules
                // when it is read back.
                xmlWriter.WriteAttributeString("repo-changeset-id", changeset.RepositoryChangeId ?? string.Empty);
                xmlWriter.WriteAttributeString("comment", changeset.Comment ?? string.Empty);
                xmlWriter.WriteAttributeString("created", changeset.Created.ToString(CultureInfo.InvariantCulture));
                xmlWriter.WriteAttributeString("triggered-build", changeset.Triggering.ToString(CultureInfo.InvariantCulture));

                xmlWriter.WriteStartElement("repository");
                xmlWriter.WriteAttributeString("name", changeset.RepositoryName ?? string.Empty);
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("branch");
                xmlWriter.WriteAttributeString("name", changeset.Branch ?? string.Empty);
                xmlWriter.WriteAttributeString("display-name", changeset.BranchDisplayName ?? string.Empty);
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("changeset-user");
                xmlWriter.WriteAttributeString("name", changeset.UserName ?? string.Empty);
                xmlWriter.WriteAttributeString("fullname", changeset.FullName ?? string.Empty);
                xmlWriter.WriteAttributeString("first-name", changeset.FirstName ?? string.Empty);
                xmlWriter.WriteAttributeString("last-name", changeset.LastName ?? string.Empty);
                xmlWriter.WriteEndElement();

                // files
                WriteChangesetFiles(xmlWriter, changeset);

                // issues
                WriteChangesetIssues(xmlWriter, changeset);

                xmlWriter.WriteEndElement();
            }

            xmlWriter.WriteEndElement();
        }

        private static void WriteChangesetIssues(XmlWriter xmlWriter, IChangesetInfo changeset)
        {
            // Writes an "issues" element under the current changeset. It is always present, with
            // count "0" when the changeset has no issues.
            xmlWriter.WriteStartElement("issues");
            xmlWriter.WriteAttributeString("count", changeset.Issues.Count.ToString(CultureInfo.InvariantCulture));

            foreach (var issue in changeset.Issues)
            {
                xmlWriter.WriteStartElement("issue");
                xmlWriter.WriteAttributeString("url", issue.IssueURL ?? string.Empty);
                xmlWriter.WriteAttributeString("name", issue.Name ?? string.Empty);
                xmlWriter.WriteAttributeString("user-name", issue.RepositoryUserName ?? string.Empty);
                xmlWriter.WriteAttributeString("user-fullname", issue.FullName ?? string.Empty);
                xmlWriter.WriteAttributeString("params", issue.Params ?? string.Empty);
                xmlWriter.WriteEndElement();
            }

            xmlWriter.WriteEndElement();
        }

        private static void WriteChangesetFiles(XmlWriter xmlWriter, IChangesetInfo changeset)
        {
            // Writes a "files" element under the current changeset with one "file" child per
            // changed file. All fields are attributes.
            xmlWriter.WriteStartElement("files");
            xmlWriter.WriteAttributeString("count", changeset.Files.Count.ToString(CultureInfo.InvariantCulture));

            foreach (var file in changeset.Files)
            {
                xmlWriter.WriteStartElement("file");
                xmlWriter.WriteAttributeString("changeset-id", file.ChangesetId.ToString());
                xmlWriter.WriteAttributeString("name", file.Name ?? string.Empty);
                xmlWriter.WriteAttributeString("relative-path", file.RelativePath ?? string.Empty);
                xmlWriter.WriteAttributeString("relative-path-to-file", file.RelativePathAndFile ?? string.Empty);
                xmlWriter.WriteAttributeString("repository-path", file.RepositoryPath ?? string.Empty);
                // Action is written as the text its ToString returns, and ActionName separately as
                // free text.
                xmlWriter.WriteAttributeString("action", file.Action.ToString());
                xmlWriter.WriteAttributeString("action-name", file.ActionName ?? string.Empty);
                xmlWriter.WriteAttributeString("version", file.Version ?? string.Empty);
                xmlWriter.WriteAttributeString("date", file.Date.ToString(CultureInfo.InvariantCulture));
                xmlWriter.WriteEndElement();
            }

            xmlWriter.WriteEndElement();
        }
    }
}
