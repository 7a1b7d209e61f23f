/*
 * Detects created, updated and removed files under a path by comparing snapshots that map each
 * matched path to its last-write time in UTC ticks. Start takes the first snapshot. Each
 * GetChanges call takes a new snapshot, diffs it against the previous one and keeps the new one,
 * so a given change is reported once.
 */
using System.IO;

namespace Continua.Shared.Utils
{
    using System;
    using System.Collections.Generic;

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
        private Dictionary<string, long> _files;
        private string _path;
        private IEnumerable<string> _patterns;

        public FileMonitor(string path, IEnumerable<string> patterns)
        {
            this._files = new Dictionary<string, long>();
            this._path = path;
            // A null pattern list means **, every file under the path.
            this._patterns = patterns ?? new[] { "**" };
        }

        public Dictionary<string, long> GetFiles()
        {
            var matcher = new FileMatcher(false, 1000);

            var files = new Dictionary<string, long>();
            foreach (var match in matcher.GetMatches(this._path, this._patterns))
            {
                try
                {
                    // A file whose details can't be read is left out of the snapshot, so it shows
                    // as removed if it was present before.
                    FileInfo fileInfo = new FileInfo(match);
                    files.Add(match, fileInfo.LastWriteTimeUtc.Ticks);
                }
                catch (UnauthorizedAccessException)
                {
                }
            }

            return files;
        }

        public IEnumerable<Change> GetChanges()
        {
            if (this._files == null)
            {
                throw new InvalidOperationException("You must call Start before calling GetChanges.");
            }

            // Works on a copy so matched entries can be struck off, and whatever remains
            // afterwards was removed. For old {a:1, b:2} and current {a:1, c:3}, c is Created and
            // b is Removed.
            var oldFiles = new Dictionary<string, long>(this._files);
            var currentFiles = GetFiles();

            var changes = new List<Change>();
            foreach (var currentFile in currentFiles)
            {
                if (!oldFiles.ContainsKey(currentFile.Key))
                {
                    changes.Add(new Change(currentFile.Key, FileChangeType.Created));
                    continue;
                }

                // Any difference in ticks counts as Updated, including an older time.
                if (oldFiles[currentFile.Key] != currentFile.Value)
                {
                    changes.Add(new Change(currentFile.Key, FileChangeType.Updated));
                }

                oldFiles.Remove(currentFile.Key);
            }

            foreach (var removed in oldFiles)
            {
                changes.Add(new Change(removed.Key, FileChangeType.Removed));
            }

            this._files = currentFiles;

            return changes;
        }

        public void Start()
        {
            this._files = this.GetFiles();
        }
    }
}
