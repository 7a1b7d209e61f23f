// Stand-in for AlphaFS (Alphaleonis.Win32.Filesystem): the option enums this code names. FileAttributes
// carries the same values as System.IO.FileAttributes.
using System;

namespace Alphaleonis.Win32.Filesystem
{
    [Flags]
    public enum FileAttributes
    {
        ReadOnly = 0x1,
        Hidden = 0x2,
        System = 0x4,
        Directory = 0x10,
        Archive = 0x20,
        Device = 0x40,
        Normal = 0x80,
        Temporary = 0x100,
        SparseFile = 0x200,
        ReparsePoint = 0x400,
        Compressed = 0x800,
        Offline = 0x1000,
        NotContentIndexed = 0x2000,
        Encrypted = 0x4000
    }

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
