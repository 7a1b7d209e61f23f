// Stand-in for AlphaFS (Alphaleonis.Win32.Filesystem), whose file calls are Win32 P/Invoke and fail on
// Linux: the members this code calls, handed on to System.IO.
using System.Collections.Generic;
using System.Linq;
using IO = System.IO;

namespace Alphaleonis.Win32.Filesystem
{
    public static class Directory
    {
        public static bool Exists(string path) => IO.Directory.Exists(path);
        /// <summary>
        /// pathFormat is ignored in this stub; in AlphaFS it selects how the path is normalized.
        /// </summary>
        public static bool Exists(string path, PathFormat pathFormat) => IO.Directory.Exists(path);
        public static DirectoryInfo CreateDirectory(string path) => new DirectoryInfo(IO.Directory.CreateDirectory(path).FullName);
        public static void Delete(string path) => IO.Directory.Delete(path);
        public static void Delete(string path, bool recursive) => IO.Directory.Delete(path, recursive);

        public static void Delete(string path, bool recursive, bool ignoreReadOnly)
        {
            if (ignoreReadOnly && recursive && IO.Directory.Exists(path))
            {
                foreach (var file in IO.Directory.EnumerateFiles(path, "*", IO.SearchOption.AllDirectories))
                    IO.File.SetAttributes(file, IO.FileAttributes.Normal);
            }
            IO.Directory.Delete(path, recursive);
        }

        public static void Move(string sourceDirName, string destDirName) => IO.Directory.Move(sourceDirName, destDirName);

        public static IEnumerable<string> EnumerateFiles(string path) => IO.Directory.EnumerateFiles(path);
        public static IEnumerable<string> EnumerateFiles(string path, string searchPattern) => IO.Directory.EnumerateFiles(path, searchPattern);
        public static IEnumerable<string> EnumerateFiles(string path, string searchPattern, IO.SearchOption searchOption) => IO.Directory.EnumerateFiles(path, searchPattern, searchOption);
        public static IEnumerable<string> EnumerateFiles(string path, DirectoryEnumerationOptions options) => IO.Directory.EnumerateFiles(path, "*", ToSearchOption(options));
        public static IEnumerable<string> EnumerateDirectories(string path) => IO.Directory.EnumerateDirectories(path);
        public static IEnumerable<string> EnumerateDirectories(string path, string searchPattern) => IO.Directory.EnumerateDirectories(path, searchPattern);
        public static IEnumerable<string> EnumerateDirectories(string path, string searchPattern, IO.SearchOption searchOption) => IO.Directory.EnumerateDirectories(path, searchPattern, searchOption);
        public static IEnumerable<string> EnumerateDirectories(string path, DirectoryEnumerationOptions options) => IO.Directory.EnumerateDirectories(path, "*", ToSearchOption(options));
        public static IEnumerable<string> EnumerateFileSystemEntries(string path) => IO.Directory.EnumerateFileSystemEntries(path);
        public static IEnumerable<string> EnumerateFileSystemEntries(string path, string searchPattern) => IO.Directory.EnumerateFileSystemEntries(path, searchPattern);
        public static IEnumerable<string> EnumerateFileSystemEntries(string path, string searchPattern, IO.SearchOption searchOption) => IO.Directory.EnumerateFileSystemEntries(path, searchPattern, searchOption);
        public static string[] GetFiles(string path) => IO.Directory.GetFiles(path);
        public static string[] GetFiles(string path, string searchPattern) => IO.Directory.GetFiles(path, searchPattern);
        public static string[] GetFiles(string path, string searchPattern, IO.SearchOption searchOption) => IO.Directory.GetFiles(path, searchPattern, searchOption);
        public static string[] GetDirectories(string path) => IO.Directory.GetDirectories(path);
        public static string[] GetDirectories(string path, string searchPattern) => IO.Directory.GetDirectories(path, searchPattern);
        public static DirectoryInfo GetParent(string path)
        {
            var parent = IO.Directory.GetParent(path);
            return parent == null ? null : new DirectoryInfo(parent.FullName);
        }

        public static string GetCurrentDirectory() => IO.Directory.GetCurrentDirectory();

        /// <summary>
        /// Only Recursive is read. Other flags, such as ContinueOnException, are ignored, so an
        /// unreadable folder throws here where AlphaFS would skip it.
        /// </summary>
        private static IO.SearchOption ToSearchOption(DirectoryEnumerationOptions options) =>
            (options & DirectoryEnumerationOptions.Recursive) != 0 ? IO.SearchOption.AllDirectories : IO.SearchOption.TopDirectoryOnly;
    }
}
