/*
 * Writes a build's enabled, non-archived report definitions to an XML manifest in its workspace
 * and reads that manifest back. The public SerialiseReportDefinitions chooses the workspace, maps
 * entities to DTOs, and has ExpandFileNames rewrite each Filename and IncludeFiles in place. It
 * then passes them to the private overload, which creates the folder and calls Serialise.
 * Serialise writes a temporary file and swaps it in, under a mutex keyed by the file path that
 * DeserialiseReportDefinitions also takes. Failures are logged, not thrown, and reading returns
 * null for a missing, empty or unreadable manifest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Core.Entities;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Descriptors;
using Continua.Modules.Builds.Querying;
using Continua.Querying;
using Continua.Shared;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using Alphaleonis.Win32.Filesystem;
using Continua.Shared.Constants;

namespace Continua.Modules.Builds.Reports
{
    internal static class ReportUtilities
    {
        private const string _relativeReportsManifestPath = "__reports";
        /// <summary>
        /// Resolves to "__reports" joined with "ReportDefinitions.xml"; writer and reader both
        /// combine it with the workspace path, so the manifest sits at the same place for both.
        /// </summary>
        public static readonly string ReportsManifestRelativeFilePath = Path.Combine(_relativeReportsManifestPath, "ReportDefinitions.xml");

        private static void Serialise(IList<BuildReportDefinitionDTO> reportDefinitionsDtos, string filePath)
        {
            // Holding the mutex for the whole write and swap keeps a reader from opening a
            // half-written or briefly missing manifest.
            MutexUtilities.WithMutex(filePath, () =>
            {
                // The temporary file sits beside the target so the later Replace or Move stays on
                // one volume; for example it becomes ".ReportDefinitions.xml.<32 hex digits>.tmp",
                // and the fresh GUID keeps CreateNew from clashing with a leftover file.
                var absoluteTempFilePath = PathUtilities.Combine(Path.GetDirectoryName(filePath), string.Format(".{0}.{1:N}.tmp", System.IO.Path.GetFileName(filePath), Guid.NewGuid()));
                var serializer = new System.Xml.Serialization.XmlSerializer(typeof(List<BuildReportDefinitionDTO>));
                using (var fileStream = File.Open(absoluteTempFilePath, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None))
                using (var streamWriter = new System.IO.StreamWriter(fileStream, new System.Text.UTF8Encoding(true)))
                {
                    serializer.Serialize(streamWriter, reportDefinitionsDtos);
                    streamWriter.Flush();
                    // Flushing the writer first, then the stream to disk, ensures the full XML is
                    // stored before the temporary file replaces the manifest.
                    fileStream.Flush(true);
                }

                if (File.Exists(filePath))
                {
                    // Replace is more atomic compared to using a combination of File.Delete and File.Move. Use a fallback to delete-move when Replace is not supported.
                    try
                    {
                        System.IO.File.Replace(absoluteTempFilePath, filePath, null);
                    }
                    catch
                    {
                        // Between this delete and the move the manifest does not exist, which is
                        // tolerable only because readers wait on the same mutex.
                        File.Delete(filePath);
                        File.Move(absoluteTempFilePath, filePath);
                    }
                }
                else
                {
                    File.Move(absoluteTempFilePath, filePath);
                }
            });
        }

        public static void SerialiseReportDefinitions(Build build, string workspacePath = null)
        {
            try
            {
                if (workspacePath == null)
                {
                    // An explicit workspacePath wins; otherwise the build's workspace local
                    // location is used, and a build without a workspace leads to the early return
                    // below.
                    workspacePath = build.Workspace?.LocalLocation;
                }

                var reportDefinitions = build.Configuration.BuildReportDefinitions;
                if (reportDefinitions == null || string.IsNullOrWhiteSpace(workspacePath))
                {
                    return;
                }

                // Only enabled, non-archived definitions are mapped, so expansion work is not
                // spent on entries that would be dropped.
                var reportDefinitionsDtos = Mapping<BuildReportDefinition, BuildReportDefinitionDTO>.Map(reportDefinitions.Where(x => !x.Archived && x.Enabled).ToList()).ToList();

                // Mutates the DTOs in place; the serialised manifest holds expanded,
                // workspace-anchored file names rather than the configured expressions.
                ExpandFileNames(build, workspacePath, reportDefinitionsDtos);

                SerialiseReportDefinitions(reportDefinitionsDtos, workspacePath);
            }
            catch (Exception ex)
            {
                // Any failure, including expansion or I/O, is logged with the build id and
                // swallowed, so callers continue without a manifest.
                Log.Write.Error("Reports", "Failed to serialise report definitions for build: {0}. Error: {1}", build.Id.ToString(), ex.Message);
            }
        }

        public static void ExpandFileNames(Build build, string workspacePath, IList<BuildReportDefinitionDTO> reportDefinitionsDtos)
        {
            try
            {
                // Returns before building the variable namespace and expansion engine when there
                // is nothing to expand.
                if (reportDefinitionsDtos.Count < 1)
                {
                    return;
                }

                var variables = Stepping.Variables.Descriptors.NamespaceDescriptor.NewFromNamespace(build.Variables, true);
                var expansionEngine = new QueryExpansionEngine(variables, RootDescriptorFactory.ForReport(build, workspacePath), null);
                foreach (var reportRef in reportDefinitionsDtos)
                {
                    var expandedResult = expansionEngine.Expand(reportRef.Filename);
                    // A null or blank expansion skips the whole entry, leaving both its Filename
                    // and its IncludeFiles unexpanded.
                    if (expandedResult == null)
                    {
                        continue;
                    }

                    var expandedFilename = expandedResult.ToString();

                    if (string.IsNullOrWhiteSpace(expandedFilename))
                    {
                        continue;
                    }

                    // Anchors the expanded name to the workspace; IncludeFiles entries below are
                    // expanded but not anchored.
                    var anchoredFileName = PathUtilities.AnchorPathToWorkspace(expandedFilename, workspacePath);
                    reportRef.Filename = anchoredFileName;

                    if (!string.IsNullOrWhiteSpace(reportRef.IncludeFiles))
                    {
                        var expandedFileList = new List<string>();
                        // Splitting on both CR and LF with empty entries removed turns "a\r\nb"
                        // into "a" and "b" rather than leaving a blank line between them.
                        var files = reportRef.IncludeFiles.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (var file in files)
                        {
                            var expandedFile = expansionEngine.Expand(file)?.ToString();
                            if (!string.IsNullOrWhiteSpace(expandedFile))
                            {
                                expandedFileList.Add(expandedFile);
                            }
                        }

                        // Blank expansions are dropped and survivors are rejoined with the
                        // platform newline, so three lines with one blank expansion become two.
                        reportRef.IncludeFiles = string.Join(Environment.NewLine, expandedFileList);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write.Error("Reports", "Failed to expand report definition file names for build: {0}. Error: {1}", build.Id.ToString(), ex.Message);
            }
        }

        private static void SerialiseReportDefinitions(IList<BuildReportDefinitionDTO> reportDefinitionsDtos, string workspacePath)
        {
            if (reportDefinitionsDtos == null || string.IsNullOrWhiteSpace(workspacePath))
            {
                return;
            }

            var filePath = PathUtilities.Combine(workspacePath, ReportsManifestRelativeFilePath);
            try
            {
                var absoluteDirectoryPath = Path.GetDirectoryName(filePath);
                if (!Directory.Exists(absoluteDirectoryPath))
                {
                    Directory.CreateDirectory(absoluteDirectoryPath);
                }
                // Filters enabled, non-archived entries again, this time on the DTOs.
                Serialise(reportDefinitionsDtos.Where(x => !x.Archived && x.Enabled).ToList(), filePath);
            }
            catch (Exception ex)
            {
                Log.Write.Error("Reports", "Failed to serialise report definitions to file: {0}. Error: {1}", filePath, ex.Message);
            }
        }

        public static IList<BuildReportDefinitionDTO> DeserialiseReportDefinitions(string workspacePath)
        {
            if (string.IsNullOrWhiteSpace(workspacePath))
            {
                return null;
            }

            var filePath = PathUtilities.Combine(workspacePath, ReportsManifestRelativeFilePath);
            // A missing manifest returns null without taking the mutex.
            if (!File.Exists(filePath))
            {
                return null;
            }

            return MutexUtilities.WithMutex<IList<BuildReportDefinitionDTO>>(filePath, () =>
            {
                try
                {
                    var serializer = new System.Xml.Serialization.XmlSerializer(typeof(List<BuildReportDefinitionDTO>));
                    using (var fileStream = File.Open(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                    {
                        // A zero-length file yields null with a warning instead of an XML parse
                        // error.
                        if (fileStream.Length == 0)
                        {
                            Log.Write.Warning("Variables", "Deserialising report definitions from file: {0} failed. File is empty.", filePath);
                            return null;
                        }

                        using (var streamReader = new System.IO.StreamReader(fileStream, System.Text.Encoding.UTF8))
                        {
                            return (IList<BuildReportDefinitionDTO>)serializer.Deserialize(streamReader);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // On a parse or read failure the raw file text, or the reason it could not be
                    // read, is added to the error log to help diagnose a corrupt manifest.
                    string fileContents;
                    try { fileContents = File.ReadAllText(filePath); }
                    catch (Exception fileReadException) { fileContents = $"Failed to read file: {fileReadException.Message}>"; }

                    Log.Write.Error("Reports", "Failed to deserialise report definitions from file: {0}. Error: {1}.\nFile content:\n{2}", filePath, ex.Message, fileContents);
                    return null;
                }
            });
        }
    }
}
