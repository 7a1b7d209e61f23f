/*
 * Writes the build's context file in the version-2 layout, where most build fields are child
 * elements instead of attributes, dates use one fixed pattern, and variables appear as a list. The
 * class wraps one IBuildSteppingContext, which supplies the data and also receives warning log
 * messages. Free-text values go through four helpers that first call
 * XMLUtils.CheckForAndRemoveInvalidXmlChars, log a warning when it reports a change, and then
 * write the cleaned value as element, text, CDATA or attribute. After writing and closing the
 * file, GenerateContextFile polls until the file can be opened for read-write, then returns.
 */
using Alphaleonis.Win32.Filesystem;

using Continua.Modules.Builds.API.Common;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using Continua.Stepping;
using Continua.Stepping.Common;

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Permissions;
using System.Text;
using System.Threading;
using System.Xml;

namespace Continua.Modules.Builds.API.Actions
{
    /// <summary>
    /// This class is responsible for generating the Context XML file that can either be provided to external build agents via a command line
    /// argument, or during a build an XmlModifier can be used to modify or extend the file with additional information.
    /// </summary>
    [SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses", Justification = "Implicit usage.")]
    [SuppressMessage("Motive", "SRCTL1503:Class does not override ToString", Justification = "This class does not need to override ToString.")]
    public class ContextXmlFileWriterV2
    {
        /// <summary>
        /// A 24-hour pattern with no time-zone part, shared by started-at, changeset created and
        /// file date so that all three read the same way.
        /// </summary>
        private const string _dateFormat = "yyyy-MM-dd HH:mm:ss";
        /// <summary>
        /// Set once in the constructor. It is the source of every value written and the target of
        /// LogWarning.
        /// </summary>
        private readonly IBuildSteppingContext _context;

        public ContextXmlFileWriterV2(IBuildSteppingContext context)
        {
            this._context = context;
        }


        /// <summary>
        /// Builds the warning text from the element name and an optional parent label. For example,
        /// "name" with "project" reads "name under project", and with no parent it reads just
        /// "name".
        /// </summary>
        private void LogWarning(string localName, string value, string parentNodeName = "")
        {
            // Values longer than 200 characters are shortened with Truncate(200, "…") and marked
            // as truncated, so one huge value does not flood the log. Values of 200 characters or
            // fewer are logged in full.
            string displayValue = value.Length > 200 ? $"{value.Truncate(200, "…")} (truncated to 200 characters)" : value;

            if (String.IsNullOrWhiteSpace(parentNodeName))
            {
                parentNodeName = localName;
            }
            else
            {
                parentNodeName = $"{localName} under {parentNodeName}";
            }

            var message = $"Invalid characters have been removed from value of {parentNodeName} before writing to the context XML file. The new value is: {displayValue}";

            // Sent as a Warning-status message. Writing goes on afterwards, so bad characters
            // never stop the file from being produced.
            _context.SendLogMessage(new Message(MessageStatusType.Warning, message), false);
        }

        // Here are our variants for element string writes, where the string might contains invalid characters        
        private bool WriteElementStringWithCharacterCheck(XmlWriter xmlWriter, string localName, string value, string parentNodeName = "")
        {
            // The value is passed by ref, so the helper can replace it. What is logged and written
            // is the cleaned text, not the original.
            bool hasInvalidCharacters = XMLUtils.CheckForAndRemoveInvalidXmlChars(ref value);
            if(hasInvalidCharacters)
            {
                LogWarning(localName, value, parentNodeName);
            }

            // Writes a complete <localName>value</localName> element inside whichever element is
            // open at the moment.
            xmlWriter.WriteElementString(localName, value);

            // The return value says whether anything was removed. The callers in this class do not
            // use it.
            return hasInvalidCharacters;
        }


        // Here are our variants for "WriteValue" writes, where the value might contains invalid characters        
        private bool WriteValueWithCharacterCheck(XmlWriter xmlWriter, string localName, string value, string parentNodeName = "")
        {
            // Unlike the element variant, localName is used only for the log label here. The value
            // goes into the element that is already open.
            bool hasInvalidCharacters = XMLUtils.CheckForAndRemoveInvalidXmlChars(ref value);
            if (hasInvalidCharacters)
            {
                LogWarning(localName, value, parentNodeName);
            }
            
            // WriteValue puts the string out as escaped text content of the open element.
            xmlWriter.WriteValue(value);

            return hasInvalidCharacters;
        }


        // Here are our variants for CData writes, where the string might contains invalid characters        
        private bool WriteCDataWithCharacterCheck(XmlWriter xmlWriter, string localName, string value, string parentNodeName = "")
        {
            // Same check-then-log sequence as the other variants, so CDATA content is cleaned
            // before it is written.
            bool hasInvalidCharacters = XMLUtils.CheckForAndRemoveInvalidXmlChars(ref value);
            if (hasInvalidCharacters)
            {
                LogWarning(localName, value, parentNodeName);
            }
            
            xmlWriter.WriteCData(value);

            return hasInvalidCharacters;
        }

        // Here are our variants for attribute string writes, where the string might contains invalid characters        
        private bool WriteAttributeStringWithCharacterCheck(XmlWriter xmlWriter, string localName, string value, string parentNodeName = "")
        {
            // Attribute variant, used for variable names. The attribute goes on the element most
            // recently opened.
            bool hasInvalidCharacters = XMLUtils.CheckForAndRemoveInvalidXmlChars(ref value);
            if (hasInvalidCharacters)
            {
                LogWarning(localName, value, parentNodeName);
            }

            xmlWriter.WriteAttributeString(localName, value);

            return hasInvalidCharacters;
        }

        /// <summary>
        /// Generates an instance of the Context Xml file.
        /// </summary>
        public void GenerateContextFile(string filename, bool autoLoadVariables, List<VariableInfo> variables)
        {
            // Prepares an existing file the same way as the version-1 writer: it clears its
            // attributes and demands full access before overwriting.
            if (Alphaleonis.Win32.Filesystem.File.Exists(filename))
            {
                Alphaleonis.Win32.Filesystem.File.SetAttributes(filename, FileAttributes.Normal);
                FileIOPermission permission = new FileIOPermission(FileIOPermissionAccess.AllAccess, filename);
                permission.Demand();
            }

            // FileShare.Read lets other processes open the file for reading while it is being
            // written.
            using (FileStream stream = Alphaleonis.Win32.Filesystem.File.Open(filename, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                // Encoding.UTF8 makes XmlWriter add a byte-order mark and declare
                // encoding="utf-8".
                settings.Encoding = Encoding.UTF8;
                // CloseOutput makes closing the writer also close the FileStream. The outer
                // using's later Dispose call has no further effect.
                settings.CloseOutput = true;

                using (XmlWriter xmlWriter = XmlWriter.Create(stream, settings))
                {
                    xmlWriter.WriteStartDocument();
                    xmlWriter.WriteStartElement("context");
                    // Major version "2" tells readers to expect this element-based layout rather
                    // than the attribute-based one.
                    xmlWriter.WriteAttributeString("context-major-version", "2");
                    xmlWriter.WriteAttributeString("context-minor-version", "0");

                    xmlWriter.WriteStartElement("build");
                    // In this layout each build field is a child element of "build", and no count
                    // attributes are written anywhere.
                    xmlWriter.WriteElementString("id", _context.Build.Id.ToString());
                    xmlWriter.WriteElementString("build-number", _context.Build.BuildNumber.ToString(CultureInfo.InvariantCulture));

                    // The version is cleaned of invalid characters but has no fallback text when
                    // missing.
                    WriteElementStringWithCharacterCheck(xmlWriter, "version", _context.Build.Version);

                    // Elapsed becomes whole seconds, with the fraction cut off, and a missing
                    // value becomes 0. For example, 90.7 seconds gives "90".
                    int elapsed = _context.Build.Elapsed.HasValue ? (int)_context.Build.Elapsed.Value.TotalSeconds : 0;
                    xmlWriter.WriteElementString("elapsed", elapsed.ToString(CultureInfo.InvariantCulture));
                    xmlWriter.WriteElementString("has-new-changes", _context.Build.HasNewChanges.ToString(CultureInfo.InvariantCulture));
                    // Uses the fixed _dateFormat pattern instead of culture-based formatting.
                    xmlWriter.WriteElementString("started-at", _context.Build.Started.ToString(_dateFormat));
                    xmlWriter.WriteElementString("time-on-queue", _context.Build.TimeOnQueue.ToString(CultureInfo.InvariantCulture));

                    string workspacePath = _context.GetWorkspacePath();
                    WriteElementStringWithCharacterCheck(xmlWriter, "workspace-path", workspacePath);
                    WriteElementStringWithCharacterCheck(xmlWriter, "started-by", _context.Build.StartedBy ?? string.Empty);
                    WriteElementStringWithCharacterCheck(xmlWriter, "started-from-ip-address", _context.Build.StartedFromIPAddress ?? string.Empty);

                    // changesets
                    WriteChangesets(xmlWriter);

                    // configuration
                    if (_context.Build.Configuration != null)
                    {
                        xmlWriter.WriteStartElement("configuration");
                        xmlWriter.WriteElementString("id", _context.Build.Configuration.Id.ToString());
                        WriteElementStringWithCharacterCheck(xmlWriter, "name", _context.Build.Configuration.Name, "configuration");
                        // Configuration also gets a "slug" element here, matching what the project
                        // element has.
                        WriteElementStringWithCharacterCheck(xmlWriter, "slug", _context.Build.Configuration.Slug, "configuration");
                        xmlWriter.WriteEndElement();
                    }

                    // project
                    if (_context.Build.Project != null)
                    {
                        xmlWriter.WriteStartElement("project");
                        xmlWriter.WriteElementString("id", _context.Build.Project.Id.ToString());

                        WriteElementStringWithCharacterCheck(xmlWriter, "name", _context.Build.Project.Name, "project");

                        WriteElementStringWithCharacterCheck(xmlWriter, "slug", _context.Build.Project.Slug, "project");
                        xmlWriter.WriteEndElement();
                    }

                    // Closes "build". Variables, repositories and agent properties that follow are
                    // its siblings under "context".
                    xmlWriter.WriteEndElement();

                    //variables
                    WriteVariables(xmlWriter, autoLoadVariables, variables);

                    // Write out the repositories
                    WriteBuildRepositories(xmlWriter);

                    // Write out any agent properties
                    WriteAgentProperties(xmlWriter);

                    xmlWriter.WriteEndDocument();
                    xmlWriter.Flush();
                    // The explicit Close releases the file handle before the availability loop
                    // below tries to reopen the file.
                    xmlWriter.Close();
                }
            }

            // After a 10 ms pause, the method tries to reopen the file until an open succeeds, so
            // that the caller gets back a file that is no longer held.
            Thread.Sleep(10);
            int fileRetries = 0;
            int fileRetryLimit = 30;
            bool isFileAvailable = false;
            // At most 30 attempts are made. The 100 ms sleep also runs after the attempt that
            // succeeds, so the wait is at least about 110 ms and at most about 10 + 30 × 100 =
            // 3010 ms. If no attempt succeeds, the method still returns normally without
            // signalling it.
            while(!isFileAvailable && fileRetries++ < fileRetryLimit)
            {
                try
                {
                    // An open for ReadWrite fails while another handle blocks that access. The
                    // exception is swallowed, and the loop counts it as one more failed attempt.
                    using (FileStream stream = Alphaleonis.Win32.Filesystem.File.Open(filename, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                    {
                        if(stream != null)
                        {
                            stream.Close();
                        }
                    }
                    isFileAvailable = true;
                }
                catch (Exception)
                {
                }
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// The presence check reads _context.Variables, but the entries written come from the
        /// variables argument. Each entry becomes a "variable" element with a name attribute and
        /// its value as text.
        /// </summary>
        private void WriteVariables(XmlWriter xmlWriter, bool autoLoadVariables, List<VariableInfo> variables)
        {
            if (_context.Variables.Any())
            {
                xmlWriter.WriteStartElement("variables");
                // bool.ToString writes "True" or "False".
                xmlWriter.WriteAttributeString("autoLoadVariables", autoLoadVariables.ToString());

                foreach (VariableInfo variable in variables)
                {
                    xmlWriter.WriteStartElement("variable");
                    WriteAttributeStringWithCharacterCheck(xmlWriter, "name", variable.Name, "variables");
                    // The variable's own name is passed as the log label, so a warning names the
                    // variable whose value was cleaned.
                    WriteValueWithCharacterCheck(xmlWriter, variable.Name, variable.Value, "variables");
                    xmlWriter.WriteEndElement();
                }

                xmlWriter.WriteEndElement();
            }
        }

        private void WriteAgentProperties(XmlWriter xmlWriter)
        {
            // The wrapper is always written, even when there are no properties. In this layout the
            // property value is its own "value" child element.
            xmlWriter.WriteStartElement("agent-properties");

            foreach (var property in _context.AgentProperties)
            {
                xmlWriter.WriteStartElement("agent-property");
                WriteElementStringWithCharacterCheck(xmlWriter, "name", property.PropertyName, "agent-properties");
                WriteElementStringWithCharacterCheck(xmlWriter, "namespace", property.Namespace, "agent-properties");
                xmlWriter.WriteElementString("is-user-supplied", property.IsUserCreated.ToString(CultureInfo.InvariantCulture));
                xmlWriter.WriteElementString("type", property.PropertyType.ToString());
                WriteElementStringWithCharacterCheck(xmlWriter, "value", property.Value, "agent-properties");
                xmlWriter.WriteEndElement();
            }

            xmlWriter.WriteEndElement();
        }

        private void WriteBuildRepositories(XmlWriter xmlWriter)
        {
            // One "build-repository" element per repository. Every field except "type" goes
            // through the invalid-character check.
            xmlWriter.WriteStartElement("build-repositories");

            foreach (IRepositoryInfo repository in _context.BuildRepositories)
            {
                xmlWriter.WriteStartElement("build-repository");
                WriteElementStringWithCharacterCheck(xmlWriter, "name", repository.Name, "build-repositories");
                WriteElementStringWithCharacterCheck(xmlWriter, "branch-display-name", repository.BranchDisplayName, "build-repositories");
                WriteElementStringWithCharacterCheck(xmlWriter, "branch", repository.Branch, "build-repositories");
                xmlWriter.WriteElementString("type", repository.RepositoryType);
                WriteElementStringWithCharacterCheck(xmlWriter, "url", repository.RepositoryUrl, "build-repositories");
                xmlWriter.WriteEndElement();
            }

            xmlWriter.WriteEndElement();
        }

        private void WriteChangesets(XmlWriter xmlWriter)
        {
            // Each changeset's children are written in a fixed order: id, the comment blocks,
            // created, triggered-build, repository, branch, user, files, issues.
            xmlWriter.WriteStartElement("changesets");

            foreach (IChangesetInfo changeset in _context.Build.Changesets)
            {
                xmlWriter.WriteStartElement("changeset");
                WriteElementStringWithCharacterCheck(xmlWriter, "repo-changeset-id", changeset.RepositoryChangeId);

                // The comment is written twice with the same content: first in a "commment"
                // element carrying deprecated="true", then in "comment". Both use CDATA, so markup
                // in a commit message is not parsed as XML.
                xmlWriter.WriteStartElement("commment");
                xmlWriter.WriteAttributeString("deprecated", "true");
                WriteCDataWithCharacterCheck(xmlWriter, "commment", changeset.Comment, "changesets");
                xmlWriter.WriteEndElement();

                // Deprecated, but included for backwards compatibility if anybody is using the deprecated comment element.
                xmlWriter.WriteStartElement("comment");
                WriteCDataWithCharacterCheck(xmlWriter, "comment", changeset.Comment, "changesets");
                xmlWriter.WriteEndElement();

                // The created date uses the same fixed pattern as started-at.
                xmlWriter.WriteElementString("created", changeset.Created.ToString(_dateFormat));
                xmlWriter.WriteElementString("triggered-build", changeset.Triggering.ToString(CultureInfo.InvariantCulture));

                xmlWriter.WriteStartElement("repository");
                WriteElementStringWithCharacterCheck(xmlWriter, "name", changeset.RepositoryName, "changesets");
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("branch");
                WriteElementStringWithCharacterCheck(xmlWriter, "name", changeset.Branch, "changeset branch");
                WriteElementStringWithCharacterCheck(xmlWriter, "display-name", changeset.BranchDisplayName, "changeset branch");
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("changeset-user");
                WriteElementStringWithCharacterCheck(xmlWriter, "name", changeset.UserName ?? changeset.RepositoryUserName, "changeset user"); // Added fallback to RepositoryUserName as we use Username for display / name lookup, the resulting system user name should be the account name rather than the display name
                WriteElementStringWithCharacterCheck(xmlWriter, "fullname", changeset.FullName, "changeset user");
                WriteElementStringWithCharacterCheck(xmlWriter, "first-name", changeset.FirstName, "changeset user");
                WriteElementStringWithCharacterCheck(xmlWriter, "last-name", changeset.LastName, "changeset user");
                xmlWriter.WriteEndElement();

                // files
                WriteChangesetFiles(xmlWriter, changeset);

                // issues
                WriteChangesetIssues(xmlWriter, changeset);
                xmlWriter.WriteEndElement();
            }

            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Writes an "issues" wrapper under the current changeset, with one "issue" element of five
        /// cleaned child values per issue. It is empty when the changeset has no issues.
        /// </summary>
        private void WriteChangesetIssues(XmlWriter xmlWriter, IChangesetInfo changeset)
        {
            xmlWriter.WriteStartElement("issues");

            foreach (var issue in changeset.Issues)
            {
                xmlWriter.WriteStartElement("issue");
                WriteElementStringWithCharacterCheck(xmlWriter, "url", issue.IssueURL, "changeset issues");
                WriteElementStringWithCharacterCheck(xmlWriter, "name", issue.Name ?? string.Empty, "changeset issues");
                WriteElementStringWithCharacterCheck(xmlWriter, "user-name", issue.RepositoryUserName, "changeset issues");
                WriteElementStringWithCharacterCheck(xmlWriter, "user-fullname", issue.FullName, "changeset issues");
                WriteElementStringWithCharacterCheck(xmlWriter, "params", issue.Params, "changeset issues");
                xmlWriter.WriteEndElement();
            }

            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Writes a "files" wrapper under the current changeset, with one "file" element per
        /// changed file. Free-text fields are cleaned, while the id, action and date are written as
        /// they are.
        /// </summary>
        private void WriteChangesetFiles(XmlWriter xmlWriter, IChangesetInfo changeset)
        {
            xmlWriter.WriteStartElement("files");

            foreach (var file in changeset.Files)
            {
                xmlWriter.WriteStartElement("file");
                xmlWriter.WriteElementString("changeset-id", file.ChangesetId.ToString());
                WriteElementStringWithCharacterCheck(xmlWriter, "name", file.Name, "changeset files");
                WriteElementStringWithCharacterCheck(xmlWriter, "relative-path", file.RelativePath, "changeset files");
                WriteElementStringWithCharacterCheck(xmlWriter, "relative-path-to-file", file.RelativePathAndFile, "changeset files");
                WriteElementStringWithCharacterCheck(xmlWriter, "repository-path", file.RepositoryPath, "changeset files");
                xmlWriter.WriteElementString("action", file.Action.ToString()); // Note, at your own risk.  You may change the below text, as the values writen to the context xml file will be changes as well, which will break backwards compat.
                WriteElementStringWithCharacterCheck(xmlWriter, "action-name", file.ActionName, "changeset files"); // Create - Added , Do Nothing - No change, Delete - Deleted, Update - Changed, Undefined - Many 
                WriteElementStringWithCharacterCheck(xmlWriter, "version", file.Version, "changeset files"); // SVN, TFS
                // The file date uses the same fixed pattern as the other dates in this layout.
                xmlWriter.WriteElementString("date", file.Date.ToString(_dateFormat));
                xmlWriter.WriteEndElement();
            }

            xmlWriter.WriteEndElement();
        }
    }
}
