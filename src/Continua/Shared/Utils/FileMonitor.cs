/*
 * Detects created, updated and removed files under a directory by comparing snapshots of path to
 * last-write time in UTC ticks. Start takes the baseline. Each call to GetChanges takes a new
 * snapshot with FileMatcher, diffs it against the stored one, and then stores the new snapshot as
 * the baseline for the next call.
 */
using System;
using System.Collections.Generic;
using Alphaleonis.Win32.Filesystem;

namespace Continua.Shared.Utils
{
    public struct Change
    {
        public string FilePath;

        public FileChangeType Type;

        public Change(string filePath, FileChangeType type)
        {
            this = new Change();
            this.FilePath = filePath;
            this.Type = type;
        }
    }
    public class FileMonitor
    {
        private readonly string _path;

        private readonly IEnumerable<string> _patterns;

        //path and timestamp
        private Dictionary<string, long> _files;

        #region Constructors

        /// <summary>
        /// A null pattern list becomes "**", which includes every file under the path.
        /// </summary>
        public FileMonitor(string path, IEnumerable<string> patterns)
        {
            _files = new Dictionary<string, long>();

            _path = path;


            _patterns = patterns ?? new[] {"**"};
        }

        #endregion Constructors

        public Dictionary<string, long> GetFiles()
        {
            var files = new Dictionary<string, long>();
            IEnumerable<string> includedFiles;
            // A new matcher is made for each snapshot, so its listing cache cannot serve stale
            // directory contents and hide files created since the last call.
            using (var matcher = new FileMatcher(false, 1000))
            {
                includedFiles = matcher.GetMatches(_patterns, rootPath: _path);
            }

            // get the files
            foreach (var file in includedFiles)
                try
                {
                    var fileInfo = new FileInfo(file);
                    // The matcher can return the same file twice when two include groups overlap;
                    // the indexer keeps a single entry for it.
                    files[file] = fileInfo.LastWriteTimeUtc.Ticks;
                }
                catch (UnauthorizedAccessException)
                {
                    // Skip files we cannot access.
                }
            return files;
        }

        public IEnumerable<Change> GetChanges()
        {
            if (_files == null)
            {
                throw new InvalidOperationException(
                    "You must call Start before calling GetChanges.");
            }


            // old files
            var oldFiles = new Dictionary<string, long>(_files);

            // get the new files
            var newFiles = GetFiles();

            var changes = new List<Change>();

            // Example: old {a:1, b:2} and new {a:1, b:3, c:5} give b Updated and c Created, and
            // nothing is reported as Removed.
            foreach (var newFile in newFiles)
            {
                if (!oldFiles.ContainsKey(newFile.Key))
                {
                    changes.Add(new Change(newFile.Key, FileChangeType.Created));

                    continue;
                }

                if (oldFiles[newFile.Key] != newFile.Value)
                {
                    changes.Add(new Change(newFile.Key, FileChangeType.Updated));
                }
                oldFiles.Remove(newFile.Key);
            }

            // A file that is now skipped for UnauthorizedAccessException is also reported here as
            // removed.
            foreach (var file in oldFiles)
            {
                changes.Add(new Change(file.Key, FileChangeType.Removed));
            }
            _files = newFiles;

            return changes;
        }

        // Starts monitoring by getting file listing
        public void Start()
        {
            _files = GetFiles();
        }
    }
}
