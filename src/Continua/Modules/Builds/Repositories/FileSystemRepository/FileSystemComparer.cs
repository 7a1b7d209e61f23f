/*
 * Works out how a source directory tree differs from a destination (cache) tree. The result lists
 * new, updated and deleted files and new and deleted folders, each keyed by its path relative to
 * its root. CompareFolders walks the source with AddRelativePathsOfAllFileSystemItems. It takes
 * the destination state either from two store files kept in the destination root, when the context
 * is not checking out files, or by walking the destination itself. When the store files are read,
 * the current source state is written back to them, so the next call compares against this one;
 * when checking out, they are deleted instead. Files are matched case-insensitively by relative
 * path and count as updated when length or last write time differ.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Continua.Modules.Builds.API.Repositories;
using IO = Alphaleonis.Win32.Filesystem;
using Continua.Shared.Utils;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;

namespace Continua.Modules.Builds.Repositories.FileSystemRepository
{
  public static class FileSystemComparer
  {
    /// <summary>
    /// Both store files live directly in the destination root, beside the cached files.
    /// </summary>
    public const string FileInfoStoreFileName = "._Continua_CI_file_info_store";
    public const string DirectoryListStoreFileName = "._Continua_CI_directory_list_store";


    /// <summary>
    /// fileExclusionRegExs and folderExclusionRegExs must not be null, because they are queried
    /// with Any. The path include and exclude lists may be null or empty and are applied only to
    /// the source walk. With includeReparsePoints false, the source walk skips links and everything
    /// under a directory link.
    /// </summary>
    public static FileSystemDifferences CompareFolders(IRepositoryExecutionContext context, IO.DirectoryInfo sourceDirectory, IO.DirectoryInfo destinationDirectory,
                                                       bool recursive, bool includeReparsePoints,
                                                       Regex[] fileExclusionRegExs, Regex[] folderExclusionRegExs,
                                                       List<Regex> pathIncludeRegExs, List<Regex> pathExcludeRegExs)
    {
      // Keys are relative paths compared case-insensitively, so two paths differing only in case
      // are treated as the same file.
      Dictionary<string, FileSystemComparisonFileInfo> sourceFileInfos =
        new Dictionary<string, FileSystemComparisonFileInfo>(StringComparer.OrdinalIgnoreCase);
      HashSet<string> sourceFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

      //get the source files and folders
      AddRelativePathsOfAllFileSystemItems(sourceFolders, sourceFileInfos, sourceDirectory, recursive,
                                          fileExclusionRegExs, folderExclusionRegExs, pathIncludeRegExs, pathExcludeRegExs, includeReparsePoints);


      //get the destination file and folders
      string fileInfoStoreFilePath = PathUtilities.Combine(destinationDirectory.FullName, FileInfoStoreFileName);
      string directoryListStoreFilePath = PathUtilities.Combine(destinationDirectory.FullName, DirectoryListStoreFileName);
      Dictionary<string, FileSystemComparisonFileInfo> destinationFileInfos = null;
      HashSet<string> destinationFolders = null;

      // The old state is read before the current source state overwrites it; swapping these two
      // calls would make every comparison see the source as unchanged.
      if (!context.CheckoutFiles)
      {
        //Try to load the destination state files: file info and directory lists
        (destinationFileInfos, destinationFolders) = GetDestinationFileInfoFromStoreFiles(context, fileInfoStoreFilePath, directoryListStoreFilePath);
        StoreSourceFileInfo(context, sourceFileInfos, sourceFolders, fileInfoStoreFilePath, directoryListStoreFilePath);
      }
      else
      {
        // Checking out removes both store files, so the next non-checkout run finds no file info
        // store and falls back to walking the destination; delete failures are only logged.
        DeleteStoreFiles(context, fileInfoStoreFilePath, directoryListStoreFilePath);
      }


      // Null when checking out, or when the file info store was missing or failed to load, or the
      // directory list failed to load. The destination is then walked directly, with no path
      // include or exclude filters and with reparse points included.
      if(destinationFileInfos == null || destinationFolders == null)
      {
        //Load destination files and folders
        destinationFileInfos = new Dictionary<string, FileSystemComparisonFileInfo>(StringComparer.OrdinalIgnoreCase);
        destinationFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddRelativePathsOfAllFileSystemItems(destinationFolders, destinationFileInfos, destinationDirectory, recursive, fileExclusionRegExs, folderExclusionRegExs);
      }

      // Folders in both sets cancel out: what remains in sourceFolders is new and what remains in
      // destinationFolders is deleted. For example, source {\a, \b} and destination {\b, \c} give
      // new {\a} and deleted {\c}.
      string[] commonFolders = sourceFolders.Intersect(destinationFolders, StringComparer.OrdinalIgnoreCase).ToArray();
      sourceFolders.ExceptWith(commonFolders);
      destinationFolders.ExceptWith(commonFolders);

      List<string> newFiles = new List<string>();
      List<string> updatedFiles = new List<string>();

      // Starts as every destination file; each source file found in the destination is removed
      // below, leaving only files that no longer exist in the source.
      HashSet<string> destinationFilesThatCouldBeDeleted = new HashSet<string>(destinationFileInfos.Keys, StringComparer.OrdinalIgnoreCase);

      foreach (KeyValuePair<string, FileSystemComparisonFileInfo> sourceItem in sourceFileInfos)
      {
        string relativeFilePath = sourceItem.Key;
        if (!destinationFileInfos.ContainsKey(relativeFilePath))
        {
          newFiles.Add(relativeFilePath);
          continue;
        }
        FileSystemComparisonFileInfo sourceFileInfo = sourceItem.Value;
        FileSystemComparisonFileInfo destinationFileInfo = destinationFileInfos[relativeFilePath];
        // Attributes are not compared, and any change of timestamp, even to an older time, counts
        // as an update.
        if (destinationFileInfo.Length != sourceFileInfo.Length || destinationFileInfo.LastWriteTimeUtc != sourceFileInfo.LastWriteTimeUtc)
        {
          updatedFiles.Add(relativeFilePath);
        }
        destinationFilesThatCouldBeDeleted.Remove(relativeFilePath);
      }
      return new FileSystemDifferences(newFolders: sourceFolders.ToArray(),
                                       deletedFolders: destinationFolders.ToArray(),
                                       newFiles: newFiles,
                                       updatedFiles: updatedFiles,
                                       deletedFiles: destinationFilesThatCouldBeDeleted.ToArray());
    }

    /// <summary>
    /// Writes the directory list first, then the file info. A failure of either throws, so a run
    /// can end with only the directory list rewritten.
    /// </summary>
    private static void StoreSourceFileInfo(IRepositoryExecutionContext context, Dictionary<string, FileSystemComparisonFileInfo> sourceFileInfos, HashSet<string> sourceFolders, string fileInfoStoreFilePath, string directoryListStoreFilePath)
    {
      if (!FileSystemListStorage.StoreDirectoryList(sourceFolders, directoryListStoreFilePath, out string errorMessage))
        throw new RepositoryPlugInExecutionException("Could not store directory list for file system repository '" + context.RepositoryName + "': " + errorMessage + ".");
      if (!FileSystemListStorage.StoreFileInfoDictionary(sourceFileInfos, fileInfoStoreFilePath, out errorMessage))
        throw new RepositoryPlugInExecutionException("Could not store file info dictionary for file system repository '" + context.RepositoryName + "': " + errorMessage + ".");
    }

    /// <summary>
    /// Returns (null, null) when the file info store does not exist or cannot be loaded, and
    /// (files, null) when only the directory list fails to load. A missing directory list file is
    /// not a failure: LoadDirectoryHashList then returns an empty set, so every source folder
    /// counts as new and none as deleted.
    /// </summary>
    private static (Dictionary<string, FileSystemComparisonFileInfo>, HashSet<string>) GetDestinationFileInfoFromStoreFiles(IRepositoryExecutionContext context, string fileInfoStoreFilePath, string directoryListStoreFilePath)
    {
      Dictionary<string, FileSystemComparisonFileInfo> destinationFileInfos = null;
      HashSet<string> destinationFolders = null;

      if (IO.File.Exists(fileInfoStoreFilePath))
      {
        destinationFileInfos = FileSystemListStorage.LoadFileInfoDictionary(fileInfoStoreFilePath, out string errorMessage);
        if (destinationFileInfos == null)
        {
          Log.Write.Warning("File System Repository", "Could not load file info list from " + fileInfoStoreFilePath + " for file system repository '" + context.RepositoryName + "': " + errorMessage + ". Treating all source files and folders as new.");
        }
        else //we got file info, so also get directory list
        {
          destinationFolders = FileSystemListStorage.LoadDirectoryHashList(directoryListStoreFilePath, out errorMessage);
          if (destinationFolders == null)
          {
            Log.Write.Warning("File System Repository", "Could not load directory list from " + directoryListStoreFilePath + " for file system repository '" + context.RepositoryName + "': " + errorMessage + ". Treating all source files and folders as new.");
          }
        }
      }

      return (destinationFileInfos, destinationFolders);
    }

    /// <summary>
    /// Fills folders and fileInfos with paths relative to rootDirectory, made by cutting the root's
    /// full-name length off each full path. With a root of C:\src, the file C:\src\a\b.txt becomes
    /// \a\b.txt. The path include and exclude filters apply to files and folders alike.
    /// </summary>
    private static void AddRelativePathsOfAllFileSystemItems(HashSet<string> folders, Dictionary<string, FileSystemComparisonFileInfo> fileInfos,IO.DirectoryInfo rootDirectory,
                                                             bool recursive,Regex[] fileExclusions, Regex[] folderExclusions,
                                                             List<Regex> pathIncludeRegExs = null, List<Regex> pathExcludeRegExs = null, bool includeSymLinks = true)
    {
      int rootDirectoryLength = rootDirectory.FullName.Length;
      IO.FileSystemInfo info;
      string fullPath;
      string relativePath;
      System.IO.SearchOption recursiveSearch = recursive ? System.IO.SearchOption.AllDirectories : System.IO.SearchOption.TopDirectoryOnly;
      IEnumerable<IO.FileSystemInfo> items = rootDirectory.EnumerateFileSystemInfos("*", recursiveSearch);
      List<string> directorySymLinks = new List<string>();
      foreach (IO.FileSystemInfo item in items)
      {
        info = item;
        fullPath = info.FullName;
        // Skips any item whose full path is shorter than the root's, which Substring could not
        // cut.
        if (fullPath.Length >= rootDirectoryLength)
        {
          relativePath = fullPath.Substring(rootDirectoryLength);
          // A non-empty include list admits only items matching at least one pattern. The exclude
          // list is checked after it and overrides it.
          if (pathIncludeRegExs != null && pathIncludeRegExs.Count > 0)
          {
            if (!pathIncludeRegExs.Any(re => re.IsMatch(relativePath)))
            {
              continue;
            }
          }
          if (pathExcludeRegExs != null && pathExcludeRegExs.Count > 0)
          {
            if (pathExcludeRegExs.Any(re => re.IsMatch(relativePath)))
            {
              continue;
            }
          }
          bool isDirectory = info.Attributes.HasFlag(System.IO.FileAttributes.Directory);

          // Skipping content under links relies on the enumeration yielding a directory link
          // before any item beneath it, since only links already recorded can hide their contents.
          if (!includeSymLinks)
          {
            if (info.Attributes.HasFlag(System.IO.FileAttributes.ReparsePoint)) //this could be a directory junction or a symbolic link
            {
              if (isDirectory) //if it is a directory symbolic link, we need to add the path to the directorySymLinks list, but NOT add it as a folder, as we don't want it to be created later
              {
                // The trailing delimiter makes the prefix test below match only items inside the
                // link, not a sibling such as \link2 whose name starts with the link's name.
                directorySymLinks.Add(fullPath.AddTrailingPathDelimiter());
              }
              continue;
            }

            if (directorySymLinks.Any(x => fullPath.StartsWith(x))) //if the path in inside a directory symbolic link, we don't want to process it
            {
              continue;
            }
          }
          if (!isDirectory && info is IO.FileInfo fi)
          {
            // File exclusions see the file's relative path, and folder exclusions then see its
            // containing directory's relative path. That path is empty for files directly in the
            // root, so those files are not tested against folder exclusions.
            if (fileExclusions.Any(e => e.IsMatch(relativePath)))
            {
              continue;
            }
            string relativeDirectoryPath = fi.DirectoryName.SafeSubstring(rootDirectoryLength);
            if (!string.IsNullOrWhiteSpace(relativeDirectoryPath) && folderExclusions.Any(e => e.IsMatch(relativeDirectoryPath)))
            {
              continue;
            }
            FileSystemComparisonFileInfo fileInfo = new FileSystemComparisonFileInfo(fi);
            // Add throws if the key is already present, which happens when two relative paths
            // differ only in case.
            fileInfos.Add(relativePath, fileInfo);
          }
          else if (item is IO.DirectoryInfo)
          {
            relativePath = fullPath.Substring(rootDirectoryLength);
            // An excluded folder keeps only itself out; its subfolders and files are tested
            // against their own relative paths.
            if (!folderExclusions.Any(e => e.IsMatch(relativePath)))
            {
              folders.Add(relativePath);
            }
          }
        }
      }
    }

    /// <summary>
    /// Failures are logged at debug level only, and DeleteFile reports an already missing file as
    /// deleted.
    /// </summary>
    private static void DeleteStoreFiles(IRepositoryExecutionContext context, string fileInfoStoreFilePath, string directoryListStoreFilePath)
    {
      if (!FileSystemOperations.DeleteFile(fileInfoStoreFilePath, out string errorMessage))
      {
        Log.Write.Debug("File System Repository", "Could not delete " + fileInfoStoreFilePath + " for file system repository '" + context.RepositoryName + "': " + errorMessage);
      }
      if (!FileSystemOperations.DeleteFile(directoryListStoreFilePath, out errorMessage))
      {
        Log.Write.Debug("File System Repository", "Could not delete " + directoryListStoreFilePath + " for file system repository '" + context.RepositoryName + "': " + errorMessage);
      }
    }
  }

  /// <summary>
  /// Snapshot of the file data carried between runs; the second constructor rebuilds one from a
  /// store file line.
  /// </summary>
  public class FileSystemComparisonFileInfo
  {
    public FileSystemComparisonFileInfo(IO.FileInfo fileInfo)
    {
      Attributes = fileInfo.Attributes;
      LastWriteTimeUtc = fileInfo.LastWriteTimeUtc;
      Length = fileInfo.Length;
    }

    public FileSystemComparisonFileInfo(long length, DateTime lastWriteTimeUtc, System.IO.FileAttributes attributes)
    {
      this.Length = length;
      this.LastWriteTimeUtc = lastWriteTimeUtc;
      this.Attributes = attributes;
    }
    public System.IO.FileAttributes Attributes { get; set; }
    public DateTime LastWriteTimeUtc { get; set; }
    public long Length { get; set; }
  }

  /// <summary>
  /// Null lists passed to the constructor become empty lists, so the properties are never null
  /// after construction.
  /// </summary>
  public class FileSystemDifferences
  {
    public IList<string> NewFolders { get; private set; }
    public IList<string> NewFiles { get; private set; }
    public IList<string> UpdatedFiles { get; private set; }
    public IList<string> DeletedFolders { get; private set; }
    public IList<string> DeletedFiles { get; private set; }

    public FileSystemDifferences(IList<string> newFolders,IList<string> deletedFolders, IList<string> newFiles,IList<string> updatedFiles,IList<string> deletedFiles)
    {
      NewFolders = newFolders ?? new List<string>();
      NewFiles = newFiles ?? new List<string>();
      UpdatedFiles = updatedFiles ?? new List<string>();
      DeletedFolders = deletedFolders ?? new List<string>();
      DeletedFiles = deletedFiles ?? new List<string>();
    }

    /// <summary>
    /// True when any of the five lists has an entry.
    /// </summary>
    public bool Exist
    {
      get
      {
        if (NewFolders.Count > 0) return true;
        if (NewFiles.Count > 0) return true;
        if (UpdatedFiles.Count > 0) return true;
        if (DeletedFolders.Count > 0) return true;
        if (DeletedFiles.Count > 0) return true;
        return false;
      }
    }

    public int Total => NewFolders.Count + NewFiles.Count + UpdatedFiles.Count + DeletedFolders.Count + DeletedFiles.Count;

  }

  /// <summary>
  /// The constructor stores the error type but leaves IsWarning and IsFatal false; callers set
  /// those separately.
  /// </summary>
  public class FileSystemErrorDetails
  {
    public FileSystemErrorDetails(FileSystemErrorType errorType, string path, string exceptionMessage, FileSystemAction action)
    {
      ErrorType = errorType;
      Path = path;
      ExceptionMessage = exceptionMessage;
      Action = action;
    }
    public bool IsWarning { get; set; }
    public bool IsFatal { get; set; }
    public string Path { get; set; }
    public string ExceptionMessage { get; set; }
    public FileSystemAction Action { get; set; }
    public FileSystemErrorType ErrorType { get; set; }
  }
}
