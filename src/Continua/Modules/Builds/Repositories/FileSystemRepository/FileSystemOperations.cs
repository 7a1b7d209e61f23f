/*
 * Wraps single file and directory operations in a retry loop. Each operation is tried up to
 * maxAttempts times with a 1 ms pause after each failure, and only the final failure is reported,
 * either through an out message or as a FileSystemErrorDetails added to an error list. Deletes
 * treat an already missing target as success. The two GetValid methods check the source path and
 * create the cache folder up front, turning any problem into a ValidationException that names the
 * repository.
 */
using Continua.Modules.Builds.API.Repositories;
using Continua.Shared.Collections;
using Continua.Shared.Exceptions;
using IO = Alphaleonis.Win32.Filesystem;
using System;
using System.Threading;

namespace Continua.Modules.Builds.Repositories.FileSystemRepository
{
  public static class FileSystemOperations
  {
    /// <summary>
    /// Overwrites an existing destination file. On final failure the error is recorded as an Error
    /// whose action says whether the file was new or updated. The errors list is touched only then,
    /// and a maxAttempts of zero or less returns false without recording anything.
    /// </summary>
    public static bool CopyFile(string sourceFilePath, string destinationFilePath, bool newFile, ConcurrentList<FileSystemErrorDetails> errors, int maxAttempts = 3)
    {
      bool success = false;
      int attemptCount = 0;
      while (!success && attemptCount < maxAttempts)
      {
        try
        {
          IO.File.Copy(sourceFilePath, destinationFilePath, true);
          success = true;
        }
        catch (Exception ex)
        {
          attemptCount++;
          if (attemptCount < maxAttempts)
          {
            Thread.Sleep(1);
          }
          else
          {
            errors.Add(new FileSystemErrorDetails(FileSystemErrorType.Error, destinationFilePath, ex.Message, newFile ? FileSystemAction.CopyingNewFile : FileSystemAction.CopyingUpdatedFile));
          }
        }
      }
      return success;
    }

    public static bool DeleteFile(string filePath, out string errorMessage, int maxAttempts = 3)
    {
      errorMessage = string.Empty;
      bool success = false;
      int attemptCount = 0;
      while (!success && attemptCount < maxAttempts)
      {
        try
        {
          // The existence check sits inside the loop, so a file that disappears between failed
          // attempts ends the retries as a success.
          if (!IO.File.Exists(filePath))
          {
            //We don't need this file, so count it as a success
            return true;
          }
          IO.File.Delete(filePath);
          success = true;
        }
        catch (Exception ex)
        {
          attemptCount++;
          if (attemptCount < maxAttempts)
          {
            Thread.Sleep(1);
          }
          else
          {
            errorMessage = ex.Message;
          }
        }
      }
      return success;
    }

    /// <summary>
    /// Same as the overload above, except that the final failure is added to errors as an Error
    /// with the DeletingFile action instead of being returned as text.
    /// </summary>
    public static bool DeleteFile(string filePath, ConcurrentList<FileSystemErrorDetails> errors, int maxAttempts = 3)
    {
      bool success = false;
      int attemptCount = 0;
      while (!success && attemptCount < maxAttempts)
      {
        try
        {
          if (!IO.File.Exists(filePath))
          {
            //We don't need this file, so count it as a success
            return true;
          }
          IO.File.Delete(filePath);
          success = true;
        }
        catch (Exception ex)
        {
          attemptCount++;
          if (attemptCount < maxAttempts)
          {
            Thread.Sleep(1);
          }
          else
          {
            errors.Add(new FileSystemErrorDetails(FileSystemErrorType.Error, filePath, ex.Message, FileSystemAction.DeletingFile));
          }
        }
      }
      return success;
    }

    public static bool DeleteDirectory(string folderPath, ConcurrentList<FileSystemErrorDetails> errors, int maxAttempts = 3)
    {
      bool success = false;
      int attemptCount = 0;
      while (!success && attemptCount < maxAttempts)
      {
        try
        {
          // As with the file deletes, a directory that is already missing returns true at once,
          // even after failed attempts.
          if (!IO.Directory.Exists(folderPath))
          {
            //We don't need this directory, so count it as a success
            return true;
          }
          
          IO.Directory.Delete(folderPath);

          success = true;
        }
        catch (Exception ex)
        {
          attemptCount++;
          if (attemptCount < maxAttempts)
          {
            Thread.Sleep(1);
          }
          else
          {
            errors.Add(new FileSystemErrorDetails(FileSystemErrorType.Error, folderPath, ex.Message, FileSystemAction.DeletingDirectory));
          }
        }
      }
      return success;
    }

    public static bool CreateDirectory(string folderPath, ConcurrentList<FileSystemErrorDetails> errors, int maxAttempts = 3)
    {
      bool success = false;
      int attemptCount = 0;
      while (!success && attemptCount < maxAttempts)
      {
        try
        {
          IO.Directory.CreateDirectory(folderPath);
          success = true;
        }
        catch (Exception ex)
        {
          attemptCount++;
          if (attemptCount < maxAttempts)
          {
            Thread.Sleep(1);
          }
          else
          {
            // Directory creation failures are recorded as Warnings, unlike copy and delete
            // failures, which are recorded as Errors.
            errors.Add(new FileSystemErrorDetails(FileSystemErrorType.Warning, folderPath, ex.Message, FileSystemAction.CreatingDirectory));
          }
        }
      }
      return success;
    }

    /// <summary>
    /// Creates the cache folder if needed and returns its info; any failure becomes a
    /// ValidationException naming the folder and the repository.
    /// </summary>
    public static IO.DirectoryInfo GetValidDestinationDirectoryInfo(IRepositoryExecutionContext context, IRepositoryCache cache)
    {
      try
      {
        return IO.Directory.CreateDirectory(cache.Folder);
      }
      catch(Exception ex)
      {
        throw new ValidationException("An error occurred while creating the cache folder at '" + cache.Folder + "' for file system repository '" + context.RepositoryName + "': " + ex.Message);
      }
    }

    /// <summary>
    /// Rejects, in order, an empty or whitespace path, a path the DirectoryInfo constructor
    /// refuses, and a path that does not name an existing directory, each with its own
    /// ValidationException.
    /// </summary>
    public static IO.DirectoryInfo GetValidSourceDirectoryInfo(IRepositoryExecutionContext context, string directoryPath)
    {
      if (string.IsNullOrWhiteSpace(directoryPath))
      {
        throw new ValidationException("A Path has not been provided for file system repository '" + context.RepositoryName + "'.");
      }
      IO.DirectoryInfo directoryInfo;
      try
      {
        directoryInfo = new IO.DirectoryInfo(directoryPath);
      }
      catch(Exception ex)
      {
        throw new ValidationException("The Path '" + directoryPath + "' for file system repository '" + context.RepositoryName + "' is invalid: " + ex.Message);
      }

      if(!directoryInfo.Exists)
      {
        throw new ValidationException("The Path '" + directoryPath + "' for file system repository '" + context.RepositoryName + "' does not point to an existing directory.");
      }

      return directoryInfo;
    }
  }
}
