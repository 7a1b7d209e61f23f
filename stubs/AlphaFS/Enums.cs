// Stand-in for AlphaFS (Alphaleonis.Win32.Filesystem): the option enums this code names. Attributes are
// System.IO.FileAttributes, as in AlphaFS itself.
using System;

namespace Alphaleonis.Win32.Filesystem
{
    public enum PathFormat
    {
        RelativePath,
        FullPath,
        LongFullPath
    }

    [Flags]
    public enum DirectoryEnumerationOptions
    {
        None = 0,
        Files = 1,
        Folders = 2,
        FilesAndFolders = Files | Folders,
        Recursive = 16
    }

    [Flags]
    public enum MoveOptions
    {
        None = 0,
        ReplaceExisting = 1,
        CopyAllowed = 2
    }
}
