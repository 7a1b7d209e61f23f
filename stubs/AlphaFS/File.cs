// Stand-in for AlphaFS (Alphaleonis.Win32.Filesystem), whose file calls are Win32 P/Invoke and fail on
// Linux: the members this code calls, handed on to System.IO.
using System;
using System.Collections.Generic;
using System.Text;
using IO = System.IO;

namespace Alphaleonis.Win32.Filesystem
{
    public static class File
    {
        public static bool Exists(string path) => IO.File.Exists(path);
        /// <summary>
        /// pathFormat is ignored in this stub, unlike AlphaFS, where it selects path normalization.
        /// </summary>
        public static bool Exists(string path, PathFormat pathFormat) => IO.File.Exists(path);
        public static void Delete(string path) => IO.File.Delete(path);

        public static void Delete(string path, bool ignoreReadOnly)
        {
            if (ignoreReadOnly && IO.File.Exists(path))
                IO.File.SetAttributes(path, IO.FileAttributes.Normal);
            IO.File.Delete(path);
        }

        public static IO.FileStream Open(string path, IO.FileMode mode) => IO.File.Open(path, mode);
        public static IO.FileStream Open(string path, IO.FileMode mode, IO.FileAccess access) => IO.File.Open(path, mode, access);
        public static IO.FileStream Open(string path, IO.FileMode mode, IO.FileAccess access, IO.FileShare share) => IO.File.Open(path, mode, access, share);
        public static IO.FileStream OpenRead(string path) => IO.File.OpenRead(path);
        public static IO.FileStream OpenWrite(string path) => IO.File.OpenWrite(path);
        public static IO.StreamReader OpenText(string path) => IO.File.OpenText(path);
        public static IO.FileStream Create(string path) => IO.File.Create(path);
        public static IO.StreamWriter CreateText(string path) => IO.File.CreateText(path);
        public static IO.StreamWriter AppendText(string path) => IO.File.AppendText(path);
        public static void Copy(string sourceFileName, string destFileName) => IO.File.Copy(sourceFileName, destFileName);
        public static void Copy(string sourceFileName, string destFileName, bool overwrite) => IO.File.Copy(sourceFileName, destFileName, overwrite);
        public static void Move(string sourceFileName, string destFileName) => IO.File.Move(sourceFileName, destFileName);

        public static void Move(string sourceFileName, string destFileName, MoveOptions moveOptions)
        {
            // Only ReplaceExisting is read, and it is done as a delete then a move, so the target
            // is briefly absent. AlphaFS passes the options to MoveFileEx, which replaces in one
            // call.
            if ((moveOptions & MoveOptions.ReplaceExisting) != 0 && IO.File.Exists(destFileName))
                IO.File.Delete(destFileName);
            IO.File.Move(sourceFileName, destFileName);
        }

        public static void Replace(string sourceFileName, string destinationFileName, string destinationBackupFileName) => IO.File.Replace(sourceFileName, destinationFileName, destinationBackupFileName);
        public static void Replace(string sourceFileName, string destinationFileName, string destinationBackupFileName, bool ignoreMetadataErrors) => IO.File.Replace(sourceFileName, destinationFileName, destinationBackupFileName, ignoreMetadataErrors);
        public static string ReadAllText(string path) => IO.File.ReadAllText(path);
        public static string ReadAllText(string path, Encoding encoding) => IO.File.ReadAllText(path, encoding);
        public static string[] ReadAllLines(string path) => IO.File.ReadAllLines(path);
        public static string[] ReadAllLines(string path, Encoding encoding) => IO.File.ReadAllLines(path, encoding);
        public static IEnumerable<string> ReadLines(string path) => IO.File.ReadLines(path);
        public static byte[] ReadAllBytes(string path) => IO.File.ReadAllBytes(path);
        public static void WriteAllText(string path, string contents) => IO.File.WriteAllText(path, contents);
        public static void WriteAllText(string path, string contents, Encoding encoding) => IO.File.WriteAllText(path, contents, encoding);
        public static void WriteAllLines(string path, IEnumerable<string> contents) => IO.File.WriteAllLines(path, contents);
        public static void WriteAllBytes(string path, byte[] bytes) => IO.File.WriteAllBytes(path, bytes);
        public static void AppendAllText(string path, string contents) => IO.File.AppendAllText(path, contents);
        public static IO.FileAttributes GetAttributes(string path) => IO.File.GetAttributes(path);
        public static void SetAttributes(string path, IO.FileAttributes fileAttributes) => IO.File.SetAttributes(path, fileAttributes);
        public static DateTime GetLastWriteTime(string path) => IO.File.GetLastWriteTime(path);
        public static DateTime GetLastWriteTimeUtc(string path) => IO.File.GetLastWriteTimeUtc(path);
        public static void SetLastWriteTime(string path, DateTime lastWriteTime) => IO.File.SetLastWriteTime(path, lastWriteTime);
        public static void SetLastWriteTimeUtc(string path, DateTime lastWriteTimeUtc) => IO.File.SetLastWriteTimeUtc(path, lastWriteTimeUtc);
        public static DateTime GetCreationTimeUtc(string path) => IO.File.GetCreationTimeUtc(path);
        public static long GetSize(string path) => new IO.FileInfo(path).Length;
    }
}
