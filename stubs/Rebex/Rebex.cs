// Stand-in for Rebex (a commercial, licensed library that is not used here): the logging and I/O types
// the file transfer and SSH actions name. The transfers themselves are handed on to FluentFTP (FTP/FTPS)
// and SSH.NET (SFTP/SSH); see the other files in this folder.
using System;
using System.Collections.Generic;
using System.IO;

namespace Rebex
{
    public enum LogLevel
    {
        Verbose,
        Debug,
        Info,
        Error,
        Off
    }

    /// <summary>
    /// Receives the client's log lines of at least Level.
    /// </summary>
    public abstract class LogWriterBase
    {
        public LogLevel Level { get; set; } = LogLevel.Info;

        public void Write(LogLevel level, string area, string message)
        {
            if (Level != LogLevel.Off && level >= Level)
            {
                WriteMessage(level, area, message);
            }
        }

        protected abstract void WriteMessage(LogLevel level, string area, string message);
    }
}

namespace Rebex.IO
{
    public enum TransferMethod
    {
        Copy,
        Move
    }

    public enum ActionOnExistingFiles
    {
        ThrowException,
        OverwriteAll,
        OverwriteOlder,
        OverwriteDifferentSize,
        ResumeIfPossible,
        SkipAll
    }

    public enum TransferAction
    {
        Uploading,
        Downloading
    }

    public enum TransferProgressState
    {
        FileTransferring,
        FileTransferred,
        FileSkipped
    }

    public class FileSystemItem
    {
        public FileSystemItem(string path, bool isFile)
        {
            Path = path;
            IsFile = isFile;
        }

        public string Path { get; }
        public bool IsFile { get; }
    }

    /// <summary>
    /// The local files an upload takes, all under BasePath; by default every file below it.
    /// </summary>
    public class FileSet
    {
        public FileSet(string basePath)
        {
            BasePath = System.IO.Path.GetFullPath(basePath);
        }

        public string BasePath { get; }

        public virtual IEnumerable<string> GetLocalFiles()
        {
            return Directory.GetFiles(BasePath, "*", SearchOption.AllDirectories);
        }
    }
}
