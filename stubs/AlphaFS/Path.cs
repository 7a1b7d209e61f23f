// Stand-in for AlphaFS (Alphaleonis.Win32.Filesystem), whose file calls are Win32 P/Invoke and fail on
// Linux: the members this code calls, handed on to System.IO.
using System.Collections.Generic;
using IO = System.IO;

namespace Alphaleonis.Win32.Filesystem
{
    public static class Path
    {
        public static readonly char DirectorySeparatorChar = IO.Path.DirectorySeparatorChar;
        public static readonly char AltDirectorySeparatorChar = IO.Path.AltDirectorySeparatorChar;
        public static readonly char PathSeparator = IO.Path.PathSeparator;
        public static readonly char VolumeSeparatorChar = IO.Path.VolumeSeparatorChar;
        public const string UncPrefix = @"\\";
        public const string LongPathPrefix = @"\\?\";

        public static string Combine(params string[] paths) => IO.Path.Combine(paths);
        public static string GetDirectoryName(string path) => IO.Path.GetDirectoryName(path);
        public static string GetDirectoryName(string path, bool checkInvalidPathChars) => IO.Path.GetDirectoryName(path);
        public static string GetFileName(string path) => IO.Path.GetFileName(path);
        public static string GetFileNameWithoutExtension(string path) => IO.Path.GetFileNameWithoutExtension(path);
        public static string GetExtension(string path) => IO.Path.GetExtension(path);
        public static string ChangeExtension(string path, string extension) => IO.Path.ChangeExtension(path, extension);
        public static string GetFullPath(string path) => IO.Path.GetFullPath(path);
        public static string GetPathRoot(string path) => IO.Path.GetPathRoot(path);
        public static bool IsPathRooted(string path) => IO.Path.IsPathRooted(path);
        public static bool HasExtension(string path) => IO.Path.HasExtension(path);
        public static string GetTempPath() => IO.Path.GetTempPath();
        public static string GetTempFileName() => IO.Path.GetTempFileName();
        public static string GetRandomFileName() => IO.Path.GetRandomFileName();
        public static char[] GetInvalidPathChars() => IO.Path.GetInvalidPathChars();
        public static char[] GetInvalidFileNameChars() => IO.Path.GetInvalidFileNameChars();

        public static string AddTrailingDirectorySeparator(string path) => AddTrailingDirectorySeparator(path, false);

        public static string AddTrailingDirectorySeparator(string path, bool addAlternateSeparator)
        {
            if (path == null)
                return null;
            var separator = addAlternateSeparator ? AltDirectorySeparatorChar : DirectorySeparatorChar;
            return path.EndsWith(DirectorySeparatorChar.ToString()) || path.EndsWith(AltDirectorySeparatorChar.ToString()) ? path : path + separator;
        }

        public static string RemoveTrailingDirectorySeparator(string path) => path?.TrimEnd(DirectorySeparatorChar, AltDirectorySeparatorChar);

        public static string GetLongPath(string path) => path;

        public static string GetRegularPath(string path) => path != null && path.StartsWith(LongPathPrefix) ? path.Substring(LongPathPrefix.Length) : path;

        public static bool IsUncPath(string path) => path != null && path.StartsWith(UncPrefix);
    }
}
