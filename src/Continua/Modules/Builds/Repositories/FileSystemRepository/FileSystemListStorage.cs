/*
 * Saves and loads the state kept between comparisons as UTF-8 text files. The first line holds the
 * entry count and each later line holds one entry. A file info entry holds the relative path,
 * length, last write time in round-trip format and integer attribute flags, separated by '|'; a
 * directory entry is just the relative path. Writers overwrite the target and retry failed
 * attempts with a 1 ms pause. Loaders return an empty collection for a missing file and null with
 * a message for an unreadable one, and they drop malformed entries without reporting them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using File = Alphaleonis.Win32.Filesystem.File;

namespace Continua.Modules.Builds.Repositories.FileSystemRepository
{
  public static class FileSystemListStorage
  {
    /// <summary>
    /// Returns true once the whole file is written. If every one of maxAttempts tries throws,
    /// errorMessage holds the last exception's message. A maxAttempts of zero or less makes no
    /// attempt and returns false with an empty message.
    /// </summary>
    public static bool StoreFileInfoDictionary(Dictionary<string, FileSystemComparisonFileInfo> fileInfoDictionary, string filePath, out string errorMessage, int maxAttempts = 3)
    {
      errorMessage = string.Empty;
      bool success = false;
      int attemptCount = 0;
      while (!success && attemptCount < maxAttempts)
      {
        try
        {
          using (FileStream fs = File.Open(filePath, System.IO.FileMode.Create, System.IO.FileAccess.Write))
          {
            using (StreamWriter sw = new StreamWriter(fs, Encoding.UTF8))
            {
              sw.WriteLine(fileInfoDictionary.Count);
              foreach (KeyValuePair<string, FileSystemComparisonFileInfo> file in fileInfoDictionary)
              {
                string attributes = ((int)file.Value.Attributes).ToString();
                string length = file.Value.Length.ToString();
                // The "o" format keeps full tick precision and the UTC marker, so the loader's
                // round-trip parse restores a value equal to the one later compared.
                string lastWriteTimeUtc = file.Value.LastWriteTimeUtc.ToString("o");
                sw.WriteLine("{0}|{1}|{2}|{3}", file.Key, length, lastWriteTimeUtc, attributes);
              }
            }
          }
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
            errorMessage = "An error occurred while storing the file info dictionary to path '" + filePath + "' : " + ex.Message;
            break;
          }
        }
      }
      return success;
    }

    /// <summary>
    /// Reads lines after the count until count entries are consumed or the file ends, so a short
    /// file yields a partial dictionary without error, and lines past the count are ignored. A
    /// malformed line still uses up one of the counted entries.
    /// </summary>
    public static Dictionary<string, FileSystemComparisonFileInfo> LoadFileInfoDictionary(string filePath, out string errorMessage)
    {
      errorMessage = string.Empty;
      Dictionary<string, FileSystemComparisonFileInfo> fileInfoDictionary = new Dictionary<string, FileSystemComparisonFileInfo>(StringComparer.OrdinalIgnoreCase);
      if (!File.Exists(filePath))
      {
        return fileInfoDictionary;
      }

      try
      {
        using (FileStream fs = new FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, FileShare.Read, 4096, FileOptions.SequentialScan))
        {
          using (StreamReader sr = new StreamReader(fs, Encoding.UTF8))
          {
            int count = 0;
            string countLine = sr.ReadLine();

            // A missing or non-numeric count line becomes a FormatException, so the catch below
            // reports the whole file as unreadable.
            if (countLine == null || !int.TryParse(countLine, out count))
            {
              throw new FormatException("Count missing from start of file");
            }

            for (int counter = 0; counter < count; counter++)
            {
              string line = sr.ReadLine();
              if (line == null)
              {
                break;
              }

              string[] tokens = line.Split('|');
              if (tokens.Length >= 4)
              {
                string fileName = tokens[0];
                if (long.TryParse(tokens[1], out long length))
                {
                  if (DateTime.TryParse(tokens[2], null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime lastWriteTimeUtc))
                  {
                    if (Enum.TryParse(tokens[3], out System.IO.FileAttributes attributes))
                    {
                      // Enum.TryParse accepts any integer, so a value is kept only when it is a
                      // defined flag or a combination of defined flags, which formats with commas.
                      // For example, 33 formats as "ReadOnly, Archive" and is kept, while a value
                      // with undefined bits formats as a bare number and the line is dropped.
                      if (Enum.IsDefined(typeof(System.IO.FileAttributes), attributes) || attributes.ToString().Contains(","))
                      {
                        FileSystemComparisonFileInfo fileInfo = new FileSystemComparisonFileInfo(length, lastWriteTimeUtc, attributes);
                        // The indexer lets a later duplicate path, compared case-insensitively,
                        // replace an earlier one instead of throwing.
                        fileInfoDictionary[fileName] = fileInfo;
                      }
                    }
                  }
                }
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        errorMessage = "An error occurred while loading the file info dictionary from path '" + filePath + "' : " + ex.Message;
        return null;
      }
      
      return fileInfoDictionary;
    }

    /// <summary>
    /// Follows the same retry and message rules as StoreFileInfoDictionary; line order follows the
    /// set's enumeration order, which the loader does not depend on.
    /// </summary>
    public static bool StoreDirectoryList(HashSet<string> directoryHashset, string filePath, out string errorMessage, int maxAttempts = 3)
    {
      errorMessage = string.Empty;
      bool success = false;
      int attemptCount = 0;
      while (!success && attemptCount < maxAttempts)
      {
        try
        {
          errorMessage = string.Empty;
          using (FileStream fs = File.Open(filePath, FileMode.Create, FileAccess.Write))
          {
            using (StreamWriter sw = new StreamWriter(fs, Encoding.UTF8))
            {
              sw.WriteLine(directoryHashset.Count);
              foreach (string folder in directoryHashset)
              {
                sw.WriteLine(folder);
              }
            }
          }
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
            errorMessage = "An error occurred while storing the directory list to path '" + filePath + "' : " + ex.Message;
            break;
          }
        }
      }
      return success;
    }

    /// <summary>
    /// Same count-line and early-end rules as LoadFileInfoDictionary. Duplicate lines, including
    /// ones differing only in case, collapse into one entry.
    /// </summary>
    public static HashSet<string> LoadDirectoryHashList(string filePath, out string errorMessage)
    {
      errorMessage = string.Empty;
      HashSet<string> directoryHashset = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      if (!File.Exists(filePath))
      {
        return directoryHashset;
      }

      try
      {
        using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.SequentialScan))
        {
          using (StreamReader sr = new StreamReader(fs, Encoding.UTF8))
          {
            int count = 0;
            string countLine = sr.ReadLine();

            if (countLine == null || !int.TryParse(countLine, out count))
            {
              throw new FormatException("Count missing from start of file");
            }

            for (int counter = 0; counter < count; counter++)
            {
              string line = sr.ReadLine();
              if (line == null)
              {
                break;
              }
              directoryHashset.Add(line);
            }
          }
        }
      }
      catch (Exception ex)
      {
        errorMessage = "An error occurred while loading the directory list from path '" + filePath + "' : " + ex.Message;
        return null;
      }

      return directoryHashset;
    }
  }
}
