/*
 * Helpers for Windows file handling: MD5 hashing of a file or a list of lines, mapping a UNC path
 * to the local folder behind a share, sorting files by extension, reading image or executable
 * metadata, formatting byte counts, testing write access and deleting files. GetLocalPathFromUNC
 * resolves the share through the registry, then a WMI query, then wmic.exe, then net.exe, moving
 * on whenever a step yields null or empty; a WMI query that finds no matching share ends the whole
 * lookup instead. The public static CurrentAction string holds the text of the latest step for all
 * methods: the share lookups set and log it, and HasFolderWritePermission passes it to its error
 * log. GetMetadata, IsViewable and GetViewerType rely on IsExecutable and IsImage, which judge a
 * file only by the text after the last dot in its name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace Continua.Shared.Utils
{
    public static class FileUtilities
    {
        /// <summary>
        /// Holds the text of the most recent step taken by the share lookups. It is shared by every
        /// caller of this class, and HasFolderWritePermission reads it when it logs a failure.
        /// </summary>
        public static string CurrentAction;
        public static byte[] CalculateMD5Hash(string filename)
        {
            var md5 = MD5.Create();
            // FileShare.ReadWrite lets the file be hashed while another process still has it open
            // for reading or writing. The result is the 16-byte MD5 digest of the whole file
            // content.
            using (var stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return md5.ComputeHash(stream);
            }
        }

        /// <summary>
        /// Calculate a md5 hash of the list of lines passed in
        /// </summary>
        /// <param name="data">List of lines</param>
        /// <returns>MD5 hash of the list of lines if data isn't null otherwise an empty byte array</returns>
        public static byte[] CalculateMD5Hash(List<string> data)
        {
            // A null list returns this empty array. An empty list is different: it returns the
            // 16-byte digest of zero input bytes.
            var hashBytes = new byte[]{};
            var md5 = MD5.Create();
            if (data != null)
            {
                var dataBytes = new List<byte>();
                foreach (var line in data)
                {
                    // Lines are joined with no separators or line endings, so ["ab","c"] and
                    // ["a","bc"] produce the same bytes and therefore the same hash.
                    dataBytes.AddRange(Encoding.UTF8.GetBytes(line));
                }
                hashBytes = md5.ComputeHash(dataBytes.ToArray());
            }

            return hashBytes;
        }

        /// <summary>
        /// Escape a value for use inside a quoted WQL string literal
        /// </summary>
        /// <param name="value">the value to escape</param>
        /// <returns>the escaped value</returns>
        private static string EscapeWqlString(string value)
        {
            // Doubles each backslash and puts a backslash before each single quote, so the value
            // cannot end a quoted WQL literal early. For example, O'Brien\x becomes O\'Brien\\x. A
            // null value stays null.
            return value == null ? null : value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Get the local path from a shared folder name
        /// </summary>
        /// <param name="shareName">share name</param>
        /// <returns>local path, empty string if not found</returns>
        public static string GetShareFolderPath(string shareName)
        {
            var retVal = string.Format("select * from win32_share where Name='{0}'", EscapeWqlString(shareName));
            using (var queryServ = new ManagementObjectSearcher(retVal))
            {
                var results = queryServ.Get();
                foreach (ManagementObject obj in results)
                {
                    // Returns the Path property of the first matching share. If nothing matches,
                    // the loop does not run and the empty string below is returned.
                    return obj["Path"].ToString();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Internal method to be used by GetLocalPathFromUNC
        /// </summary>
        /// <param name="sharename">the share name</param>
        /// <returns>the local path to the share folder</returns>
        private static string InternalGetLocalSharePathUsingRegistry(string sharename)
        {
            try
            {
                CurrentAction = "Trying the registry";
                Shared.Logging.Log.Write.Debug(CurrentAction);
                // The LanmanServer Shares key holds one multi-string value per share, with entries
                // such as Path=D:\Builds. If the value is missing, the result is null and the
                // Where call below throws. The catch handles that case, so the method returns
                // null.
                string[] shareTemplate = (string[])Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\services\\LanmanServer\\Shares", sharename, null);
                CurrentAction = "Got value from the registry";
                Shared.Logging.Log.Write.Debug(CurrentAction);
                // Picks the first entry that starts with Path=. Substring(5) then removes that
                // 5-character prefix, so Path=D:\Builds gives D:\Builds.
                string path = shareTemplate.Where(x=>x.StartsWith("Path=")).FirstOrDefault();
                if (!string.IsNullOrEmpty(path))
                {
                    CurrentAction = "Got Path from the registry" + path.Substring(5);
                    Shared.Logging.Log.Write.Debug(CurrentAction);
                    return path.Substring(5);
                }
            }
            catch (Exception ex)
            {
                CurrentAction = "Error reading registry " + ex.Message;
                Shared.Logging.Log.Write.Debug(CurrentAction);
            }
            CurrentAction = "No luck with the registry, returning null";
            Shared.Logging.Log.Write.Debug(CurrentAction);
            // Reached when the value exists but has no Path= entry, or when reading it threw.
            // Returning null makes GetLocalPathFromUNC try its next strategy.
            return null;
        }

        /// <summary>
        /// Internal method to be used by GetLocalPathFromUNC
        /// </summary>
        /// <param name="sharename">the share name</param>
        /// <returns>the local path to the share folder</returns>
        private static string InternalGetLocalSharePathUsingNetShare(string sharename)
        {
            try
            {
                // Get the local path of the share
                var arguments = new ProcessArguments();
                // Builds the command line net share <name>. The output is expected to contain a
                // line starting with Path.
                arguments.Add("share", false);
                arguments.Add(sharename, false);
                string output = "";
                CurrentAction = "Running net share";
                Shared.Logging.Log.Write.Debug(CurrentAction);
                // Runs net.exe from the system directory with C:\ as the working directory. The
                // exit code and the captured console text are both used below.
                int reason = ProcessRunner.RunProcess(Environment.SystemDirectory + "\\net.exe", arguments, null, null, out output, "C:\\", null, 5, null, null, false, true);
                if (reason != 0)
                {
                    CurrentAction = "net share returned non zero exit code";
                    Shared.Logging.Log.Write.Debug(CurrentAction);
                    // A non-zero exit code that does not meet this condition falls through, and
                    // the output is still parsed.
                    if (reason != 2 && output.IndexOf("System error 5 has occurred.") != -1) //reason 2 is timeout so we don't even know if we have access to run net.exe
                    {
                        return null;
                    }
                }

                string path = "";

                // Now parse the output (and hope it never changes)
                string[] lines = output.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries); //ignore split lines
                string pathLine = lines.Where(x => x.StartsWith("Path")).FirstOrDefault();
                // If no line starts with Path, pathLine is null here and Substring throws. The
                // catch turns that into a null result. Otherwise the 4-character label is cut off
                // and the padding trimmed, so "Path          D:\Builds" gives D:\Builds.
                pathLine = pathLine.Substring(4);
                path = pathLine.Trim();

                if (path.Contains("..."))
                {
                    //this means we didn't get the full path, better to return null forcing the caller to try extra steps until we get the full path
                    return null;
                }

                return path;
            }
            catch (Exception ex)
            {
                CurrentAction = string.Format("Error getting local share path using NET Share. Message: {0}", ex.Message);
                Shared.Logging.Log.Write.Debug(CurrentAction);
                return null;
            }
        }

        /// <summary>
        /// Internal method to be used by GetLocalPathFromUNC
        /// </summary>
        /// <param name="sharename">the share name</param>
        /// <returns>the local path to the share folder</returns>
        private static string InternalGetLocalSharePathUsingWMIC(string sharename)
        {
            try
            {
                // The share name is placed inside double quotes in the wmic argument, so a name
                // that itself contains a double quote is rejected at once with null.
                if (sharename.IndexOf('"') != -1)
                {
                    return null;
                }

                // Get the local path of the share
                var arguments = new ProcessArguments();
                // Produces arguments such as share where name="builds" get path. The WQL escaping
                // handles backslashes and single quotes inside the quoted name.
                arguments.Add(string.Format("share where name=\"{0}\" get path", EscapeWqlString(sharename)), false);
                string output = "";
                CurrentAction = string.Format("Running {0}\\wmic.exe {1}", Environment.SystemDirectory, arguments.Value);
                Shared.Logging.Log.Write.Debug(CurrentAction);
                int reason = ProcessRunner.RunProcess(Environment.SystemDirectory + "\\wbem\\wmic.exe", arguments, null, null, out output, Environment.SystemDirectory, null, 5, null, null, false, true);

                if (reason != 0)
                {
                    CurrentAction = "wmic share returned non zero exit code";
                    Shared.Logging.Log.Write.Debug(CurrentAction);
                    return null;
                }

                string[] lines = output.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                
                // wmic prints a Path header line followed by the value. With fewer than two
                // non-empty lines, no share path was printed.
                if (lines.Count() < 2)
                {
                    CurrentAction = "wmic share returned one line only";
                    Shared.Logging.Log.Write.Debug(CurrentAction);
                    return null;
                }
                // Now parse the output (and hope it never changes)
                return lines[1].Trim();

            }
            catch (Exception ex)
            {
                CurrentAction = string.Format("Error getting local share path using WMIC. Message: {0}", ex.Message);
                Shared.Logging.Log.Write.Debug(CurrentAction);
                return null;
            }
        }
            
        public static string GetLocalPathFromUNC(string uncPath)
        {
            string localBuildPath = null;
            CurrentAction = "Splitting path";
            // Removes every pair of backslashes, which strips the leading \\ of a UNC path. The
            // split then yields host, share and subfolders: \\server\builds\proj\1 gives [server,
            // builds, proj, 1], and index 1 (builds) is the share name.
            uncPath = uncPath.Replace("\\\\", "");
            var splitBuildPath = uncPath.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            // A path with only a host and no share name cannot be resolved, so null is returned
            // before any lookup runs. A null uncPath is not checked and throws at the Replace
            // above.
            if (splitBuildPath.Length < 2)
            {
                return null;
            }

            localBuildPath = string.Empty;

            CurrentAction = "Trying the registry";
            Shared.Logging.Log.Write.Debug(CurrentAction);
            // The registry is tried first. Each later strategy runs only while localBuildPath is
            // still null or empty.
            localBuildPath = InternalGetLocalSharePathUsingRegistry(splitBuildPath[1]);

            try
            {
                if (string.IsNullOrEmpty(localBuildPath))
                {
                    // We didn't get it with the registry so create a WMI object for the local machine
                    CurrentAction = "Getting management scope";
                    Shared.Logging.Log.Write.Debug(CurrentAction);
                    var managementScope = new ManagementScope(@"\\localhost\root\cimv2");
                    CurrentAction = "Constructing query";
                    Shared.Logging.Log.Write.Debug(CurrentAction);
                    var shareListObjectQuery = new SelectQuery(string.Format("Select Path From Win32_Share Where Name = '{0}'", EscapeWqlString(splitBuildPath[1])));
                    var shareListManagementObjectSearcher = new ManagementObjectSearcher(managementScope, shareListObjectQuery);
                    CurrentAction = "Getting management object collection";
                    Shared.Logging.Log.Write.Debug(CurrentAction);
                    ManagementObjectCollection shareListManagementObjectCollection = shareListManagementObjectSearcher.Get();
                    // When WMI answers but lists no share of that name, the method returns null at
                    // once, and wmic and net share are not tried. An exception from WMI is
                    // different: the catch below logs it and falls through to those later steps.
                    if (shareListManagementObjectCollection == null || shareListManagementObjectCollection.Count < 1)
                    {
                        CurrentAction = string.Format("Returning as management object collection is null or empty - management scope path='{0}'", @"\\localhost\root\cimv2");
                        Shared.Logging.Log.Write.Debug(CurrentAction);
                        return null;
                    }
                    CurrentAction = string.Format("Getting path from management object searcher - management scope path='{0}' - management object collection count={1}", @"\\localhost\root\cimv2", shareListManagementObjectCollection.Count);
                    Shared.Logging.Log.Write.Debug(CurrentAction);
                    // If several objects come back, the last non-null Path wins.
                    foreach (ManagementObject manObject in shareListManagementObjectCollection)
                    {
                        if (manObject != null)
                        {
                            object retValues = manObject.GetPropertyValue("Path");
                            if (retValues != null)
                            {
                                localBuildPath = retValues.ToString();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CurrentAction = string.Format("Error getting local share path using WMI. Message: {0}", ex.Message);
                Shared.Logging.Log.Write.Debug(CurrentAction);
            }

            if (string.IsNullOrEmpty(localBuildPath))
            {
                CurrentAction = "Trying WMIC to get share local path";
                Shared.Logging.Log.Write.Debug(CurrentAction);
                localBuildPath = InternalGetLocalSharePathUsingWMIC(splitBuildPath[1]);
            }

            if (string.IsNullOrEmpty(localBuildPath))
            {
                CurrentAction = "Trying Net Share to get share local path";
                Shared.Logging.Log.Write.Debug(CurrentAction);
                localBuildPath = InternalGetLocalSharePathUsingNetShare(splitBuildPath[1]);
            }

            if (string.IsNullOrEmpty(localBuildPath))
            {
                CurrentAction = "Returning as path is empty - wmi, wmic and net share all failed";
                Shared.Logging.Log.Write.Debug(CurrentAction);
                return null;
            }

            CurrentAction = "Adding additional folders";
            Shared.Logging.Log.Write.Debug(CurrentAction);
            // Appends the subfolders after the share name to the local share path. For example,
            // share path D:\Builds with [server, builds, proj, 1] gives D:\Builds\proj\1. A share
            // path that already ends in a backslash, such as D:\, gets no extra separator and
            // gives D:\proj\1.
            for (int index = 2; index < splitBuildPath.Length; index++)
            {
                localBuildPath = localBuildPath.EndsWith("\\") ? localBuildPath + splitBuildPath[index] : string.Format("{0}\\{1}", localBuildPath, splitBuildPath[index]);
            }

            CurrentAction = "Returning path";
            Shared.Logging.Log.Write.Debug(CurrentAction);
            return localBuildPath;
        }

        public static string GetExtension(string fileName)
        {
            var result = "";
            if(string.IsNullOrEmpty(fileName))
            {
                return result;
            }
            
            // Cuts the name back to its last directory separator, so a dot in a folder name is
            // ignored. For C:\a.b\file, the remainder is \file, which has no dot, so the result is
            // empty. The alternate separator is checked only when the primary one does not occur.
            int index = fileName.LastIndexOf(Path.DirectorySeparatorChar);
            if (index > -1)
            {
                fileName = fileName.Substring(index);
            }
            else
            {
                index = fileName.LastIndexOf(Path.AltDirectorySeparatorChar);
                if (index > -1)
                {
                    fileName = fileName.Substring(index);
                }
            }

            // Takes the text after the last dot, without the dot: archive.tar.gz gives gz. A name
            // ending in a dot gives an empty string.
            index = fileName.LastIndexOf('.');
            if (index > -1)
            {
                result = fileName.Substring(index+1);
            }
            
            return result;
        }

        public static IDictionary<string,string> GetMetadata(string file)
        {
            IDictionary<string,string> result = new Dictionary<string,string>();
            if(!string.IsNullOrEmpty(file))
            {
                // Executables are tested before images. A file that is neither, or an empty name,
                // gives an empty dictionary.
                if(IsExecutable(file))
                {
                    result =  GetExecutableMetadata(file);
                }
                else if(IsImage(file))
                {
                    result = GetImageMetadata(file);
                }                
            }
            return result;
        }

        private static IDictionary<string,string> GetImageMetadata(string file)
        {
            IDictionary<string,string> result = new Dictionary<string,string>();
            try
            {
                // Image.FromFile throws on a missing or unreadable file. The empty catch below
                // then returns whatever entries were added before the failure.
                using (var image = Image.FromFile(file))
                {
                    var infos = image.PropertyItems;
                    // Looks up the property items with these three tag ids and stores them under
                    // the Width, Height and Bit Depth keys. FirstOrDefault gives null for an
                    // absent tag.
                    var width = infos.FirstOrDefault(x=>x.Id== 0x100);
                    var height = infos.FirstOrDefault(x=>x.Id== 0x101);
                    var bitdepth = infos.FirstOrDefault(x=>x.Id== 0x102);
                    // A null item makes PropertyItemToString throw. Because Bit Depth is added
                    // first, a missing bit-depth tag leaves the dictionary empty, while a missing
                    // width tag leaves only Bit Depth in it.
                    result.Add("Bit Depth", PropertyItemToString(bitdepth));
                    result.Add("Width", PropertyItemToString(width));
                    result.Add("Height", PropertyItemToString(height));
                    var Dimensions = string.Format("{0} x {1}",PropertyItemToString(width),PropertyItemToString(height));
                    result.Add("Dimensions",Dimensions);
                }
            }
            catch(Exception)
            {}
            return result;
        }

        private static string PropertyItemToString(System.Drawing.Imaging.PropertyItem item)
        {
            // Reads only the first value of the item: type 3 as a 16-bit unsigned number, type 4
            // as a 32-bit unsigned number, and any other type as its first byte.
            if (item.Type == 3)
                return BitConverter.ToUInt16(item.Value, 0).ToString();
            if (item.Type == 4)
                return BitConverter.ToUInt32(item.Value, 0).ToString();
            return item.Value[0].ToString();
        }

        private static IDictionary<string, string> GetExecutableMetadata(string file)
        {
            IDictionary<string,string> result = new Dictionary<string,string>();
            var versionInfo = FileVersionInfo.GetVersionInfo(file);            
            // Uses reflection to copy every public property of FileVersionInfo into the dictionary
            // by property name, for example FileVersion or CompanyName. Boolean properties such as
            // IsDebug become True or False.
            var properties = versionInfo.GetType().GetProperties();            
            foreach(var property in properties)
            {
                // FileName is skipped because it only repeats the path that was passed in. Null
                // values and empty strings are also left out, so only populated fields appear.
                if(property.Name == "FileName")
                    continue;

               var value = property.GetValue(versionInfo,null);
               if(value == null)
                   continue;
                
               var valueString = value.ToString();
               if(!string.IsNullOrEmpty(valueString))
                   result.Add(property.Name,valueString);
            }

            return result;
        }
        
        public static bool IsExecutable(string file)
        {
            bool result = false;
            if(string.IsNullOrEmpty(file))
            {
                return result;
            }
            var extension = GetExtension(file);
            // The comparison ignores case, so Setup.EXE counts as an executable. The file itself
            // is never opened.
            switch (extension.ToLower())
            {                
                case "exe":                    
                case "dll":
                    result = true;
                    break;
                default:
                    result = false;
                    break;
            }
            return result;
        }
        
        public static bool IsImage(string file)
        {
            bool result = false;
            if(string.IsNullOrEmpty(file))
            {
                return result;
            }
            
            var extension = GetExtension(file);
            switch (extension.ToLower())
            {                
                // Only these six extensions count as images. They are also the only files that
                // GetImageMetadata and GetViewerType handle.
                case "bmp":
                case "png":
                case "jpeg":
                case "jpg":
                case "jpe":                
                case "gif":
                    result = true;
                    break;
                default:
                    result = false;
                    break;
            }
            return result;
        }

        public static bool IsViewable(string file)
        {
            bool result = false;
            if(!string.IsNullOrEmpty(file))
            {
                // Images return true and executables return false before any MIME lookup. All
                // other files depend on the MIME type that MimeType.GetByExtension gives for the
                // lowercased extension.
                if(IsImage(file))
                    return true;

                if(IsExecutable(file))
                    return false;
                
                var extension = GetExtension(file);
                var viewer = MimeType.GetByExtension(extension.ToLower());
                switch(viewer)
                { 
                    // Only these text, HTML, CSS, XHTML, PDF, Word and Excel types count as
                    // viewable. Any other value, including one the lookup does not recognise,
                    // gives false.
                    case "text/plain":                    
                    case "text/xml":
                    case "text/html":
                    case "text/css":
                    case "application/xhtml+xml":
                    case "application/pdf":
                    case "application/msword":
                    case "application/vnd.openxmlformats-officedocument.wordprocessingml.document":
                    case "application/vnd.ms-excel":
                    case "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet":
                        result = true;
                        break;
                    default:
                        result = false;
                        break;
               }
            }
            return result;
        }

        public static string PrettyBytes(long bytes)
        {
            string prettyBytes = "0 Bytes";

            string[] sizes = {"GB", "MB", "KB", "Bytes"};
            // Starts at 1024^3 and divides by 1024 on each pass, so each unit is paired with its
            // threshold. A value must be strictly greater than the threshold: 1536 gives 1.5 KB,
            // 1024 gives 1024 Bytes, and values of 1 or less keep the initial text.
            long max = (long)Math.Pow(1024, sizes.Length -1);
            for(int i = 0 ; i < sizes.Length ; i++)
            {
                if(bytes > max)
                {
                    // The ##.## format shows at most two decimals and drops trailing zeros, so
                    // 1.50 is shown as 1.5.
                    prettyBytes = string.Format("{0:##.##} {1}", decimal.Divide(bytes, max), sizes[i]);
                    break;
                }
                max /= 1024;
            }

            return prettyBytes;
        }

        public static string GetViewerType(string file)
        {
            var result = string.Empty;
            // Only images get a viewer type, image. Every other file, including one with a null or
            // empty name, gets an empty string.
            if(IsImage(file))
                result = "image";
    
             return result;
        }

        public static bool HasFolderWritePermission(string destDir)
        {
            // A random file name keeps the test file from replacing an existing file in the
            // folder.
            string destFile = Path.GetRandomFileName();
            string fullDestFileName = Shared.Utils.PathUtilities.Combine(destDir, new string[] { destFile });
            try
            {
                using (FileStream fs = new FileStream(fullDestFileName, FileMode.Create))
                {
                    using (TextWriter tw = new StreamWriter(fs))
                    {
                        tw.WriteLine("dummytext");
                    }
                }

                // The test file is deleted only when the write succeeds. If the delete itself
                // throws, the method also returns false.
                File.Delete(fullDestFileName);
            }
            catch (Exception e)
            {
                // Passes the folder, the current CurrentAction text and the exception to the error
                // log under the Builds Module source.
                Shared.Logging.Log.Write.Error("Builds Module","Error while writing to UNC share: {0}. Message: {1}",new object[]{destDir,CurrentAction,e});
                return false;
            }
            return true;
        }

        public static void DeleteFile(string filePath, List<Tuple<string, Exception>> exceptions)
        {
            try
            {
                var fi = new FileInfo(filePath);

                if (!fi.Exists)
                {
                    return;
                }

                // The read-only attribute is cleared first because FileInfo.Delete fails on
                // read-only files. A file that does not exist is ignored, and a failure is added
                // to the exceptions list instead of being thrown.
                fi.Attributes &= ~FileAttributes.ReadOnly;
                fi.Delete();                                
            }
            catch (Exception ex)
            {
                // Collect all exceptions to throw at the end
                exceptions.Add(new Tuple<string, Exception>(filePath, ex));
            }
        }
    }
}
