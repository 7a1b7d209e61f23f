/*
 * Writes a changeset's details as XML to _CI_ChangesetDetails.xml in a working folder, and deletes
 * that file later. An optional repository-specific document can be merged in: its repository and
 * changeset elements are matched by name, and their attributes and child elements are copied into
 * the generated ones, down to user, branch, tags and files. Elements that match no section are
 * written after the generated sections without change. After writing, it polls until the file can
 * be opened for read-write; DeleteChangesetDetailsFile retries in a similar way when the file is
 * still locked.
 */
using Alphaleonis.Win32.Filesystem;
using Continua.Modules.Builds.Repositories.Branches;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Permissions;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using File = Alphaleonis.Win32.Filesystem.File;

namespace Continua.Modules.Builds.Repositories.Changesets
{
    public class ChangesetDetailsWriter
    {
        /// <summary>
        /// The standard sortable pattern, yyyy-MM-ddTHH:mm:ss, which does not depend on culture.
        /// </summary>
        private const string _dateFormat = "s";

        /// <summary>
        /// Copies every child of the supplied element as it stands; it is used for every merged
        /// section, and runs after that section's generated children.
        /// </summary>
        private static void WriteAnyChildElements(XmlWriter xmlWriter, XElement filesElement)
        {
            if (filesElement == null || !filesElement.HasElements)
            {
                return;
            }

            foreach (var elements in filesElement.Elements())
            {
                elements.WriteTo(xmlWriter);
            }
        }

        /// <summary>
        /// Attributes are copied by local name only, so any namespace on them is not written.
        /// </summary>
        private static void WriteAnyElementAttributes(XmlWriter xmlWriter, XElement tagsElement)
        {
            if (tagsElement == null)
            {
                return;
            }

            // Check element for any existing attributes; these need to be preserved (persisted)
            foreach (var attribute in tagsElement.Attributes())
            {
                xmlWriter.WriteAttributeString(attribute.Name.LocalName, attribute.Value);
            }
        }

        /// <summary>
        /// Creates the folder if needed, overwrites any existing file, and writes the root element
        /// followed by repository, changeset and then any extra top-level elements from the
        /// supplied document.
        /// </summary>
        public static void WriteChangesetDetailsToFile(string workingFolder, Changeset changeset, XDocument repositorySpecificChangesetDetails, bool includeFileList)
        {
            Alphaleonis.Win32.Filesystem.Directory.CreateDirectory(workingFolder);
            var changesetDetailsFileName = PathUtilities.Combine(workingFolder, "_CI_ChangesetDetails.xml");

            if (File.Exists(changesetDetailsFileName))
            {
                // Clears attributes such as read-only on an existing file so that FileMode.Create
                // can overwrite it.
                File.SetAttributes(changesetDetailsFileName, FileAttributes.Normal);
                var file = new FileIOPermission(FileIOPermissionAccess.AllAccess, changesetDetailsFileName);
                // Demand throws a SecurityException if full access to the file is not granted.
                file.Demand();
            }

            // FileShare.Read lets other readers open the file while it is being written.
            using (var output = File.Open(changesetDetailsFileName, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                settings.Encoding = Encoding.UTF8;
                // Makes disposing the XmlWriter close the file stream as well.
                settings.CloseOutput = true;

                using (var xmlWriter = XmlWriter.Create(output, settings))
                {
                    xmlWriter.WriteStartDocument();
                    xmlWriter.WriteStartElement("changeset-details");
                    {
                        xmlWriter.WriteAttributeString("major-version", "1");
                        xmlWriter.WriteAttributeString("minor-version", "0");
                        var root = repositorySpecificChangesetDetails?.Root;
                        XElement changesetElement = null;
                        XElement repositoryElement = null;
                        List<XElement> anyOtherElements = new List<XElement>();
                        // The supplied document is used only when its root is named
                        // changeset-details and has children; if names repeat, the last repository
                        // or changeset element wins.
                        if (root != null && root.Name.LocalName == "changeset-details" && root.HasElements)
                        {
                            foreach (var element in root.Elements())
                            {
                                switch (element.Name.LocalName)
                                {
                                    case "repository":
                                        repositoryElement = element;
                                        break;
                                    case "changeset":
                                        changesetElement = element;
                                        break;
                                    default:
                                        anyOtherElements.Add(element);
                                        break;
                                }
                            }
                        }
                        // We always want to write repository and changeset to file.
                        WriteRepository(xmlWriter, changeset.Repository, repositoryElement);
                        WriteChangeset(xmlWriter, changeset, changesetElement, includeFileList);
                        foreach (var otherElement in anyOtherElements)
                        {
                            otherElement.WriteTo(xmlWriter);
                        }
                    }
                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteEndDocument();
                    xmlWriter.Flush();
                    xmlWriter.Close();
                }
            }

            // Polls until the file can be opened for read-write: at most 30 attempts (tries runs 0
            // to 29), sleeping 100 ms after every attempt, including the one that succeeds. Open
            // failures are swallowed, and after the last attempt the method returns without
            // reporting anything.
            Thread.Sleep(10);

            var tries = 0;
            var success = false;
            while (!success && tries++ < 30)
            {
                try
                {
                    using (var inputStream = File.Open(changesetDetailsFileName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                    {
                        inputStream?.Close();
                    }
                    success = true;
                }
                catch (Exception) // File still in use.
                {
                }

                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Makes up to 10 delete attempts while the file exists, waiting 100 ms after a failure. It
        /// returns at once if the file is missing and gives up silently when the attempts run out.
        /// </summary>
        public static void DeleteChangesetDetailsFile(string workingFolder)
        {
            var changesetDetailsFileName = PathUtilities.Combine(workingFolder, "_CI_ChangesetDetails.xml");

            // There is a race condition where the write above hasn't quite completed,
            // so then when the log is read it may still be open.
            var tries = 0;
            while (File.Exists(changesetDetailsFileName) && tries < 10)
            {
                try
                {
                    tries++;
                    File.Delete(changesetDetailsFileName);
                    Thread.Sleep(1);
                }
                catch
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Writes revision and username first, then user, branch, tags, the optional file list, and
        /// then any unmatched children of the supplied changeset element.
        /// </summary>
        private static void WriteChangeset(XmlWriter xmlWriter, Changeset changeset, XElement changesetElement, bool includeFileList)
        {
            xmlWriter.WriteStartElement("changeset");
            WriteAnyElementAttributes(xmlWriter, changesetElement);
            xmlWriter.WriteElementString("revision", changeset.VCSRevision);
            xmlWriter.WriteElementString("username", changeset.RepositoryUserName);
            XElement userElement = null;
            XElement branchElement = null;
            XElement tagsElement = null;
            XElement filesElement = null;
            List<XElement> anyOtherElements = new List<XElement>();
            // Children named user, branch, tags and files are merged into the matching section,
            // with the last duplicate winning; the rest keep their relative order at the end.
            if (changesetElement != null && changesetElement.HasElements)
            {
                foreach (var element in changesetElement.Elements())
                {
                    switch (element.Name.LocalName)
                    {
                        case "user":
                            userElement = element;
                            break;
                        case "branch":
                            branchElement = element;
                            break;
                        case "tags":
                            tagsElement = element;
                            break;
                        case "files":
                            filesElement = element;
                            break;
                        default:
                            anyOtherElements.Add(element);
                            break;
                    }
                }
            }
            WriteUser(xmlWriter, changeset.User, userElement);
            WriteBranch(xmlWriter, changeset.Branch, branchElement);
            // The count attributes come from the stored TagCount and FileCount counters, not from
            // the list sizes.
            WriteTags(xmlWriter, changeset.Tags, changeset.TagCount, tagsElement);
            // When the file list is excluded, a files element from the supplied document is
            // dropped too.
            if (includeFileList)
            {
                WriteFiles(xmlWriter, changeset.Files, changeset.FileCount, filesElement);
            }
            foreach (var otherElement in anyOtherElements)
            {
                otherElement.WriteTo(xmlWriter);
            }
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Writes nothing when the repository is null, which also drops the supplied repository
        /// element; the type falls back to "unknown" when there is no plug-in.
        /// </summary>
        private static void WriteRepository(XmlWriter xmlWriter, Repository repository, XElement repositoryElement)
        {
            if (repository == null)
            {
                return;
            }
            xmlWriter.WriteStartElement("repository");
            WriteAnyElementAttributes(xmlWriter, repositoryElement);
            xmlWriter.WriteAttributeString("id", repository.Id.ToString());
            xmlWriter.WriteAttributeString("name", repository.Name);
            xmlWriter.WriteAttributeString("type", repository.PlugIn?.GetRepoTypeName() ?? "unknown");
            WriteAnyChildElements(xmlWriter, repositoryElement);
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Writes the count attribute before the copied attributes, then one file element per
        /// entry, then the copied children after the generated ones.
        /// </summary>
        private static void WriteFiles(XmlWriter xmlWriter, IList<SourceFile> files, int fileCount, XElement filesElement)
        {
            xmlWriter.WriteStartElement("files");
            xmlWriter.WriteAttributeString("count", fileCount.ToString());
            WriteAnyElementAttributes(xmlWriter, filesElement);
            foreach (var file in files)
            {
                xmlWriter.WriteStartElement("file");
                xmlWriter.WriteElementString("name", file.Name);
                xmlWriter.WriteElementString("relative-path", file.RelativePathAndFile);
                xmlWriter.WriteElementString("action", file.Action.ToString());
                xmlWriter.WriteElementString("date", file.Date.ToString(_dateFormat));
                xmlWriter.WriteEndElement();
            }
            WriteAnyChildElements(xmlWriter, filesElement);
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Laid out like WriteFiles: count attribute, copied attributes, one tag element per tag,
        /// then the copied children.
        /// </summary>
        private static void WriteTags(XmlWriter xmlWriter, IList<ChangesetTag> tags, int tagCount, XElement tagsElement)
        {
            xmlWriter.WriteStartElement("tags");
            xmlWriter.WriteAttributeString("count", tagCount.ToString());
            WriteAnyElementAttributes(xmlWriter, tagsElement);
            foreach (var tag in tags)
            {
                xmlWriter.WriteStartElement("tag");
                xmlWriter.WriteElementString("name", tag.Name);
                xmlWriter.WriteElementString("message", tag.Message);
                xmlWriter.WriteElementString("action", tag.Modified.ToString());
                xmlWriter.WriteElementString("modified", tag.Modified.ToString(_dateFormat));
                xmlWriter.WriteEndElement();
            }
            WriteAnyChildElements(xmlWriter, tagsElement);
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// The supplied element is named user, but the output element is named associated-user;
        /// nothing is written for a null user.
        /// </summary>
        private static void WriteUser(XmlWriter xmlWriter, Core.Entities.User user, XElement userElement)
        {
            if (user == null)
            {
                return;
            }
            xmlWriter.WriteStartElement("associated-user");
            WriteAnyElementAttributes(xmlWriter, userElement);
            xmlWriter.WriteElementString("name", user.Name);
            xmlWriter.WriteElementString("first-name", user.FirstName);
            xmlWriter.WriteElementString("last-name", user.LastName);
            xmlWriter.WriteElementString("full-name", user.FullName);
            xmlWriter.WriteElementString("email", user.Email);
            WriteAnyChildElements(xmlWriter, userElement);
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// The name element takes the branch's DisplayName; nothing is written for a null branch.
        /// </summary>
        private static void WriteBranch(XmlWriter xmlWriter, RepositoryBranch branch, XElement branchElement)
        {
            if (branch == null)
            {
                return;
            }
            xmlWriter.WriteStartElement("branch");
            WriteAnyElementAttributes(xmlWriter, branchElement);
            xmlWriter.WriteElementString("name", branch.DisplayName);
            xmlWriter.WriteElementString("path", branch.Path);
            WriteAnyChildElements(xmlWriter, branchElement);
            xmlWriter.WriteEndElement();
        }
    }
}
