using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Drawing.Imaging;
using Continua.Shared.Configuration;
using Continua.Shared.Extensions;
using System.IO.Compression;
using System.Security.AccessControl;
using AlphaFS = Alphaleonis.Win32.Filesystem;
using System.Drawing;
using Continua.Shared.Logging;
using NuGet.Versioning;

namespace Continua.Shared.Utils
{
	/// <summary>
	/// Static helpers for hashing, share path lookup, file type checks, size formatting, deletes
	/// with retries and date list storage.
	/// </summary>
	public static class FileUtilities
    {	
		/// <summary>
		/// Shared by every caller and thread; holds the last step taken by the share lookup so a
		/// failure message can say where it stopped.
		/// </summary>
		public static string CurrentAction;
        
        private static List<string> _imageFileExtensions;
		
		public static byte[] CalculateMD5Hash(string filename)
        {
            // FileShare.ReadWrite lets the hash be taken while another process still has the file
            // open for writing.
            using (var md5 = MD5.Create())
                using (var stream = AlphaFS.File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return md5.ComputeHash(stream);
            }
        }
        /// <summary>
        /// Hashes the UTF-8 bytes of all items joined with no separator, so ["ab","c"] and
        /// ["a","bc"] give the same hash.
        /// </summary>
        public static byte[] CalculateMD5Hash(List<string> data)
        {
            // A null list gives an empty array, not the hash of no data.
            var hash = new byte[0];
            using (var md5 = MD5.Create())
            {
                if (data != null)
                {
                    var bytesList = new List<byte>();
                    foreach (var item in data)
                    {
                        bytesList.AddRange(Encoding.UTF8.GetBytes(item));
                    }
                    hash = md5.ComputeHash(bytesList.ToArray());
                }

            }
            return hash;
        }
		public static string GetShareFolderPath(string shareName)
		{
			// The share name is escaped for the single-quoted WQL literal; only the first matching
			// share is read.
			using (var q = new ManagementObjectSearcher("select * from win32_share where Name='" + EscapeWqlString(shareName, '\'') + "'"))
			foreach (var o in q.Get())
				return ((ManagementObject)o)["Path"].ToString();
			// An empty string, not null, means no share with that name was found.
			return string.Empty;
		}

		private static string EscapeWqlString(string value, char quote)
		{
			if (value == null)
			{
				return null;
			}
			// Backslash is doubled before the quote is escaped; in the other order the backslash
			// added in front of each quote would be doubled as well.
			return value.Replace(@"\", @"\\").Replace(quote.ToString(), @"\" + quote);
		}

		private static string InternalGetLocalSharePathUsingRegistry(string sharename, ILogger log)
		{
			try
			{
				CurrentAction = "Trying the registry";
				LogWriteDebug(log, CurrentAction);
				// The share value is a multi-string, one entry of the form "Path=C:\folder" among
				// others; a missing share gives null and the next line throws into the catch
				// below.
				var shares = (string[])Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\services\LanmanServer\Shares", sharename, null);
				CurrentAction = "Got value from the registry";
				LogWriteDebug(log, CurrentAction);

				string path = shares.FirstOrDefault(x => x.StartsWith("Path="));
				if (!string.IsNullOrEmpty(path))
				{
					CurrentAction = "Got Path from the registry" + path.Substring(5);
					LogWriteDebug(log, CurrentAction);
					// Drops the five characters of "Path=", so "Path=D:\Builds" gives "D:\Builds".
					return path.Substring(5);
				}
			}
			catch (Exception e)
			{
				CurrentAction = "Error reading registry "+e.Message;
				LogWriteDebug(log, CurrentAction);
			}

			CurrentAction = "No luck with the registry, returning null";
			LogWriteDebug(log, CurrentAction);
			return null;
		}

		private static string InternalGetLocalSharePathUsingNetShare(string sharename, ILogger log)
		{
			try
			{
				var args = new ProcessArguments();
				args.Add("share", QuoteType.None, false, SecretType.Full, null, false);
				args.Add(sharename, QuoteType.None, false, SecretType.Full, null, false);
				var output = string.Empty;
				CurrentAction = "Running net share";
				LogWriteDebug(log, CurrentAction);
				// Runs net.exe with a timeout value of 5; the output is parsed below.
				var exitCode = ProcessRunner.RunProcess(Environment.SystemDirectory + "\\net.exe", args, null, null, out output, @"C:\", null, 5, -1, null, null, null, false, true, true, log, null, null);
				if (exitCode != 0)
				{
					CurrentAction = "net share returned non zero exit code";
					LogWriteDebug(log, CurrentAction);
					// Exit code 2 still goes on to the output parsing; every other non-zero code
					// gives up.
					if (exitCode != 2)
					{
						return null;
					}
				}

				var shareFolderPath = string.Empty;
				var fullLine = output.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(x => x.StartsWith("Path"));
				if (fullLine == null)
				{
					CurrentAction = "net share returned no Path line";
					return null;
				}

				// Drops the four characters of "Path" and trims the padding, so "Path
				// D:\Builds" gives "D:\Builds".
				fullLine = fullLine.Substring(4);
				shareFolderPath = fullLine.Trim();
				//if it just shows "..." at the end then it has been truncated and we cannot use it
				if (shareFolderPath.Contains("..."))
				{
					return null;
				}
				return shareFolderPath;
			}
			catch (Exception e)
			{
				CurrentAction = string.Format("Error getting local share path using NET Share. Message: {0}", e.Message);
				LogWriteDebug(log, CurrentAction);
				return null;
			}
		}

		private static void LogWriteDebug(ILogger log, string message)
		{
			if (log == null)
			{
				return;
			}
			log.Debug("FileUtilities", message);
		}

		private static string InternalGetLocalSharePathUsingWMIC(string sharename, ILogger log)
		{
			try
			{
				var args = new ProcessArguments();
				// Double quotes are escaped here because wmic receives the name inside a
				// double-quoted literal.
				args.Add($"share where name=\"{EscapeWqlString(sharename, '"')}\" get path", QuoteType.None, false, SecretType.Full, null, false);
				var output = string.Empty;
				CurrentAction = $"Running {Environment.SystemDirectory}\\wmic.exe {args.Value}";
				LogWriteDebug(log, CurrentAction);
				var exitCode = ProcessRunner.RunProcess(Environment.SystemDirectory + "\\wbem\\wmic.exe", args, null, null, out output, Environment.SystemDirectory, null, 5, -1, null, null, null, false, true, true, log, null, null);
				if (exitCode != 0)
				{
					CurrentAction = "wmic share returned non zero exit code";
					LogWriteDebug(log, CurrentAction);
					return null;
				}
				var lines = output.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
				if (lines.Count() < 2)
				{
					CurrentAction = "wmic share returned one line only";
					LogWriteDebug(log, CurrentAction);
					return null;
				}
				// The first line is the "Path" column header, so the value is on the second line.
				return lines[1].Trim();
			}
			catch (Exception e)
			{
				CurrentAction = $"Error getting local share path using WMIC. Message: {e.Message}";
				LogWriteDebug(log, CurrentAction);
				return null;
			}
		}

		/// <summary>
		/// Same as the overload below with no debug logging.
		/// </summary>
		public static string GetLocalPathFromUNC(string uncPath)
		{
			return GetLocalPathFromUNC(uncPath, null);
		}

		/// <summary>
		/// Turns \\machine\share\rest into the local folder behind the share followed by rest. The
		/// registry, WMI, wmic and net share are tried in that order until one gives a path. Paths
		/// not starting with \\ are returned unchanged, and null means no local folder was found.
		/// </summary>
		public static string GetLocalPathFromUNC(string uncPath, ILogger log)
        {
			//using a unc path may throw errors if for some reason that path doesn't exist or a network issue prevents it from being accessed so the below try/catch will prevent this. Fix any issues with the unc path connectivity that are preventing this error from showing and the filewatcher will work again as expected.
			if (uncPath == null || !uncPath.StartsWith(@"\\"))
			{
				return uncPath;
			}

			CurrentAction = "Splitting path";
			//remove the initial \\
			uncPath = uncPath.Replace(@"\\", string.Empty);
			//split the rest of the path into components \ ie. machinename\sharename\folder\file
			var pathComponents = uncPath.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
			//it must at least have the remote system name and the shared folder name
			if (pathComponents.Length < 2)
			{
				return null;
			}
			//use the registry, wmi, wmic or net share to determine what the local path is
			var directoryPath = string.Empty;
			CurrentAction = "Trying the registry";
			LogWriteDebug(log, CurrentAction);
			// Only the share name is used, and it is looked up on this machine; the machine name
			// in the path is never checked.
			directoryPath = InternalGetLocalSharePathUsingRegistry(pathComponents[1], log);
			try
			{
				if (string.IsNullOrEmpty(directoryPath))
				{
					CurrentAction = "Getting management scope";
					LogWriteDebug(log, CurrentAction);
					var scope = new ManagementScope(@"\\localhost\root\cimv2");
					CurrentAction = "Constructing query";
					LogWriteDebug(log, CurrentAction);
					//query the local system and find the share
					var query = new SelectQuery($"Select Path From Win32_Share Where Name = '{EscapeWqlString(pathComponents[1], '\'')}'");
					using (var searcher = new ManagementObjectSearcher(scope, query))
					{
						CurrentAction = "Getting management object collection";
						LogWriteDebug(log, CurrentAction);
						var queryCollection = searcher.Get();
						if (queryCollection == null || queryCollection.Count < 1)
						{
							CurrentAction = $"Returning as management object collection is null or empty - management scope path='{@"\\localhost\root\cimv2"}'";
							LogWriteDebug(log, CurrentAction);
							// An empty WMI result returns null straight away, so wmic and net
							// share are not tried in that case.
							return null;
						}
						CurrentAction = $"Getting path from management object searcher - management scope path='{@"\\localhost\root\cimv2"}' - management object collection count={queryCollection.Count}";
						LogWriteDebug(log, CurrentAction);
						foreach (ManagementObject queryObject in queryCollection)
						{
							if (queryObject == null)
							{
								continue;
							}
							var path = queryObject.GetPropertyValue("Path");
							// With several matches the last non-null path is kept.
							if (path != null)
								directoryPath = path.ToString(); //this is the local path
						}
					}
				}

			}
			catch (Exception e)
			{
				// A WMI failure is only logged so that the wmic and net share fallbacks still run.
				CurrentAction = $"Error getting local share path using WMI. Message: {e.Message}";
				LogWriteDebug(log, CurrentAction);
			}

			if (string.IsNullOrEmpty(directoryPath))
			{
				CurrentAction = "Trying WMIC to get share local path";
				LogWriteDebug(log, CurrentAction);
				directoryPath = InternalGetLocalSharePathUsingWMIC(pathComponents[1], log);
			}

			if (string.IsNullOrEmpty(directoryPath))
			{
				CurrentAction = "Trying Net Share to get share local path";
				LogWriteDebug(log, CurrentAction);
				directoryPath = InternalGetLocalSharePathUsingNetShare(pathComponents[1], log);
			}


			if (string.IsNullOrEmpty(directoryPath))
			{
				//we've got nothing so can't do anything
				CurrentAction = "Returning as path is empty - wmi, wmic and net share all failed";
				LogWriteDebug(log, CurrentAction);
				return null;
			}
			CurrentAction = "Adding additional folders";
			LogWriteDebug(log, CurrentAction);
			//add in the  rest of the path after the shared folder name
			if (pathComponents.Length > 2)
			{
				for (var i = 2; i < pathComponents.Length; i++)
				{
					// Avoids a doubled backslash when the share root is a drive root such as
					// "D:\".
					directoryPath = directoryPath.EndsWith(@"\") ? directoryPath + pathComponents[i] : $@"{directoryPath}\{pathComponents[i]}";
				}
			}
			CurrentAction = "Returning path";
			LogWriteDebug(log, CurrentAction);
			return directoryPath;
        }
		
		/// <summary>
        /// Gets the extension of a file - Just fileName, no path needed
        /// </summary>
        /// <param name="fileName">The file name</param>
        /// <returns>Returns the extension</returns>
        public static string GetExtension(string fileName)
        {
            var result = string.Empty;
            if (string.IsNullOrEmpty(fileName))
            {
                return result;
            }

            var x = fileName.LastIndexOf(AlphaFS.Path.DirectorySeparatorChar);
            if (x > -1)
            {
                fileName = fileName.Substring(x);
            }
            else
            {
                x = fileName.LastIndexOf(AlphaFS.Path.AltDirectorySeparatorChar);
                if (x > -1)
                {
                    fileName = fileName.Substring(x);
                }
            }
            x = fileName.LastIndexOf('.');
            if (x > -1)
            {
                result = fileName.Substring(x + 1);
            }
            return result;
        }
		
		/// <summary>
		/// Executables give version details, images give image tags, and any other file gives
		/// version details only when at least one meaningful value is found.
		/// </summary>
		public static IDictionary<string, string> GetMetadata(string file)
        {
            IDictionary<string, string> metadata = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(file))
            {
                return metadata;
            }

            if (IsExecutable(file))
            {
                metadata = GetExecutableMetadata(file);
            }
            else if (IsImage(file))
            {
                metadata = GetImageMetadata(file);
            }
            else
            {
                 metadata = GetExecutableMetadata(file, true);
            }

            return metadata;
        }

        /// <summary>
        /// Get metadata for a image file  - example image tag is [Description]
        /// </summary>
        /// <param name="file">HD Package image file</param>
        /// <returns>metadata</returns>
        private static IDictionary<string, string> GetImageMetadata(string file)
        {
            IDictionary<string, string> metadata = new Dictionary<string, string>();
            try
            {
                // The image is disposed on leaving the try block, so the file is not kept locked.
                using var img = Image.FromFile(file);
                var _ = img.PropertyItems;

                foreach (var prop in img.PropertyItems)
                {
                    switch (prop.Id)
                    {
                        case 256:
                            // Each tag's raw bytes are read as UTF-8 text, so number-valued tags
                            // such as width can come out as unreadable characters.
                            metadata.Add("Width", Encoding.UTF8.GetString(prop.Value));
                            break;
                        case 257:
                            metadata.Add("Height", Encoding.UTF8.GetString(prop.Value));
                            break;
                        case 258:
                            metadata.Add("Bit Depth", Encoding.UTF8.GetString(prop.Value));
                            break;
                        case 259:
                            metadata.Add("Compression", Encoding.UTF8.GetString(prop.Value));
                            break;
                        case 270:
                            metadata.Add("Description", Encoding.UTF8.GetString(prop.Value));
                            break;
                        case 306:
                            metadata.Add("Created", Encoding.UTF8.GetString(prop.Value));
                            break;
                        case 271:
                            metadata.Add("Camera Make", Encoding.UTF8.GetString(prop.Value));
                            break;
                        case 272:
                            metadata.Add("Camera Model", Encoding.UTF8.GetString(prop.Value));
                            break;
                        case 315:
                            metadata.Add("Artist", Encoding.UTF8.GetString(prop.Value));
                            break;
                        case 800:
                            metadata.Add("Title", Encoding.UTF8.GetString(prop.Value));
                            break;
                        default:
                            continue;
                    }
                }

                // When the file has no width or height tag, they are filled in from the decoded
                // image.
                if (!metadata.ContainsKey("Width"))
                {
                    metadata.Add("Width", img.Width.ToString());                    
                }

                if (!metadata.ContainsKey("Height"))
                {
                    metadata.Add("Height", img.Height.ToString());                    
                }

                var dimensions = string.Format("{0} x {1}", img.Width, img.Height);
                metadata.Add("Dimensions", dimensions);
            }
            catch (Exception)
            {
            }

            return metadata;
        }
		
		/// <summary>
        /// Get metadata for a file that is probably an executable - example metadata tag is [FileDescription]
        /// </summary>
        /// <param name="file">HD Package executable file</param>
        /// <param name="unknownFileType">If an file's extension doesn't appear to be executable we should still try and find some meta tags but only if we find some good ones (data not in 0000.0000.0000.0000 form) should we return the metadata. This is the flag so the function knows that</param>
        /// <returns>metadata</returns>
        private static IDictionary<string, string> GetExecutableMetadata(string file, bool unknownFileType = false)
        {
            // True for known executables, where any data is kept. For other files it stays false
            // until a value other than "0" or "False" is seen.
            var failForUnknownFiles = unknownFileType ? false : true;

            IDictionary<string, string> metadata = new Dictionary<string, string>();
            try
            {
                // Every public property of FileVersionInfo except FileName is copied in by name
                // through reflection.
                var versionInfo = FileVersionInfo.GetVersionInfo(file);
                var properties = versionInfo.GetType().GetProperties();
                foreach (var property in properties)
                {
                    if (property.Name == "FileName")
                    {
                        continue;
                    }

                    var data = property.GetValue(versionInfo, null);
                    if (data == null)
                    {
                        continue;
                    }

                    var dataString = data.ToString();
                    if (string.IsNullOrEmpty(dataString))
                    {
                        continue;
                    }
                    metadata.Add(property.Name, dataString);

                    if (failForUnknownFiles)
                    {
                        continue;
                    }
                    else
                    {
                        //so it's an unknown file type so make sure we get something
                        if (dataString == "0" || dataString == "False")
                        {
                            continue;                            
                        }

                        failForUnknownFiles = true;
                    }
                }

                if (!failForUnknownFiles)
                {
                    // An unknown file type that only gave zeros or "False" returns an empty result
                    // instead of filler.
                    return new Dictionary<string, string>();
                }
            }
            catch
            {
                return new Dictionary<string, string>();
            }

            return metadata;
        }
		
		/// <summary>
        /// Monster test to see if file is exe.
        /// </summary>
        /// <param name="file">File to test</param>
        /// <returns>True if it is an executable</returns>
        public static bool IsExecutable(string file)
        {
            var isExecutable = false;
            if (string.IsNullOrEmpty(file))
            {
                return isExecutable;
            }

            // Only the extension is checked; the file contents are never read.
            var ext = GetExtension(file).ToLower();
            switch (ext)
            {
                case "exe":
                case "dll":
                case "bpl":
                    isExecutable = true;
                    break;
                default:
                    isExecutable = false;
                    break;
            }
            return isExecutable;
        }
		
		/// <summary>
        /// Monster test to see if file is image.
        /// </summary>
        /// <param name="file">File to test</param>
        /// <returns>True if it is an image</returns>
        public static bool IsImage(string file)
        {
            var isImage = false;
            if (string.IsNullOrEmpty(file))
            {
                return isImage;
            }

            var ext = GetExtension(file).ToLower();
            switch (ext)
            {
                case "bmp":
                case "png":
                case "jpg":
                case "jpe":
                case "gif":
                case "tif":
                case "jpeg":
                    isImage = true;
                    break;
                default:
                    // Also accepts any extension a GDI+ encoder lists, so formats supported on
                    // this machine count as images.
                    if (GetImageFileExtensions().Contains(ext))
                    {
                        isImage = true;
                    }
                    else
                    {
                        isImage = false;
                    }
                    break;
            }
            return isImage;
        }

        private static List<string> GetImageFileExtensions()
        {
            // Built lazily and cached with no lock, so two threads can each build the list; they
            // end up with the same contents.
            if (_imageFileExtensions != null)
            {
                return _imageFileExtensions;
            }

            // Each encoder lists patterns such as "*.JPG;*.JPEG", which become "jpg" and "jpeg"
            // once the star and dot are removed.
            _imageFileExtensions = ImageCodecInfo.GetImageEncoders()
                           .Select(c => c.FilenameExtension)
                           .SelectMany(e => e.Split(';'))
                           .Select(e => e.Replace("*", string.Empty).ToLower()).ToList();

            return _imageFileExtensions;
        }

        /// <summary>
        /// Monster test to see if file is viewable.
        /// </summary>
        /// <param name="file">File to test</param>
        /// <returns>True if it is viewable</returns>
        public static bool IsViewable(string file)
        {
            var isViewable = false;
            if (string.IsNullOrEmpty(file))
            {
                return false;
            }

            // Images are checked first, so an image extension is viewable even if the MIME table
            // maps it to something else.
            if (IsImage(file))
            {
                return true;
            }

            if (IsExecutable(file))
            {
                return false;
            }

            var ext = GetExtension(file).ToLower();
            switch (MimeType.GetByExtension(ext))
            {
                case "text/plain":
                case "text/xml":
                case "text/css":
                case "text/html":
                case "application/xhtml+xml":
                case "application/pdf":
                case "application/msword":
                case "application/vnd.openxmlformats-officedocument.wordprocessingml.document":
                case "application/vnd.ms-excel":
                case "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet":
                    isViewable = true;
                    break;
                default:
                    isViewable = false;
                    break;
            }
            return isViewable;
        }
        /// <summary>
        /// Desired output format '0.##'
        /// </summary>
        /// <param name="bytes">bytes param</param>
        /// <returns>formatted bytes</returns>
        public static String PrettyBytes(long bytes)
        {
            string[] SizeSuffixes = { "GB", "MB", "KB", "Bytes" };

            long divisor = (long)Math.Pow(1024, SizeSuffixes.Length - 1);
            foreach (string SizeSuffix in SizeSuffixes)
            {
                if (bytes > divisor)
                    return String.Format("{0:##.##} {1}", decimal.Divide(bytes, divisor), SizeSuffix);
                divisor /= 1024;
            }
            return "0 Bytes";
        }

        /// <summary>
        /// Get the file type for viewing.
        /// </summary>
        /// <param name="file">File to determine type for</param>
        /// <returns>Type of file</returns>
        public static string GetViewerType(string file)
        {
            string viewerType = string.Empty;
            if (IsImage(file))
            {
                viewerType = "image";
            }
            return viewerType;
        }
		
		/// <summary>
		/// Checks for write access by creating, writing and deleting a file with a random name; any
		/// failure counts as no access.
		/// </summary>
		public static bool HasFolderWritePermission(string destDir)
        {
            var fileName = AlphaFS.Path.GetRandomFileName();
            var destination = PathUtilities.Combine(destDir, fileName);
            try
			{
				using(var fs = AlphaFS.File.Open(destination, System.IO.FileMode.Create))
				{
					using (TextWriter writer = new StreamWriter(fs))
					{
						writer.WriteLine("dummytext");
					}
				}
                AlphaFS.File.Delete(destination);
            }
            catch (Exception e)
            {
                // Logs the current share lookup step as the message argument.
                Log.Write.Error("Builds Module","Error while writing to UNC share: {0}. Message: {1}", destDir, CurrentAction, e);
				return false;
            }
			return true;
        }

        /// <summary>
		/// Attempts to delete the file. This function catches all exceptions and ensures that no exception is raised from this function. It first attempts to delete the file through an AlphaFS FileInfo, retrying once, then falls back to AlphaFS.File.Delete and finally to System.IO.File.Delete. Exceptions encountered through this process are saved and returned in a list. This function attempts to extract the lock file paths from any exceptions it encounters.
		/// This is useful to delete as many files as possible, even if an exception is encountered for individual files.
		/// </summary>
		/// <param name="filePath">The path to the file</param>
		/// <param name="exceptions">The current exceptions encountered. These exceptions are appended to whatever is in this list.</param>
		public static void DeleteFile(string filePath, List<(string Message, Exception Exception, List<string> LockingProcesses)> exceptions)
		{
			try
			{
				var fileInfo = new AlphaFS.FileInfo(filePath);
				// The read-only flag is cleared first because deleting a read-only file fails.
				fileInfo.Attributes &= ~FileAttributes.ReadOnly;
				try
				{
					fileInfo.Delete();
				}
				catch (IOException)
				{
					// A short pause before the single retry gives a brief lock, such as a
					// scanner's, a chance to be released.
					Thread.Sleep(1);
					fileInfo.Delete();
				}
				catch (UnauthorizedAccessException)
				{
					Thread.Sleep(1);
					fileInfo.Delete();
				}
			}
			catch (Exception e)
			{
				if (AlphaFS.File.Exists(filePath))
				{
					try
					{
						AlphaFS.File.Delete(filePath);
					}
					catch
					{
						try
						{
							System.IO.File.Delete(filePath);
						}
						catch
						{
							var message = "Error while deleting file '" + filePath + "'";
							// Looking up the processes that lock the file is costly, so it is done
							// only for lock or access errors.
							var lockingProcesses = e is UnauthorizedAccessException || e is IOException ? FileLockHelper.GetLockingProcesses(filePath) : new List<string>();
							exceptions.Add((message, e, lockingProcesses));
						}
					}
				}
			}
		}


		/// <summary>
		/// Attempts to delete a file. It uses AlphaFS to delete the file so that files that are longer than 260 characters can be used.
		/// </summary>
		/// <param name="filePath">The path to the file</param>
		/// <param name="numOfRetries">The number of times to try and reattempt deleting the file</param>
		/// <param name="retryDelayInMilliseconds">The amount of time to wait before reattempting to delete the file</param>
		/// <exception cref="IOException">If the attempt to delete failed for any reason then this function is using this exception to communicate that fact</exception>
		/// <exception cref="Exception">If the attempt to delete a file fails then this function throws this exception with the exception from AlphaFS being the inner exception</exception>
		public static void DeleteFile(string filePath, int numOfRetries = 0, int retryDelayInMilliseconds = 10)
        {
			try
			{
				var fileInfo = new AlphaFS.FileInfo(filePath);
				if (!fileInfo.Exists)
				{
					return;
				}

				fileInfo.Attributes &= ~FileAttributes.ReadOnly;
				try
				{
					fileInfo.Delete();
				}
				catch (IOException)
				{
					Thread.Sleep(1);
					fileInfo.Delete();
				}
				catch (UnauthorizedAccessException)
				{
					Thread.Sleep(1);
					fileInfo.Delete();
				}
			}
			catch (IOException)
			{
				// AlphaFS.File.Exists might indicate that the file doesn't exist because it's locked and AlphaFS might be smart enough to catch that and give another result
				if (!AlphaFS.File.Exists(filePath))
				{
					return;
				}

				// If we didn't delete the file so we will try again
				if (numOfRetries < 1)
				{
					throw;
				}
				Thread.Sleep(retryDelayInMilliseconds);
				// Each retry is a recursive call with one fewer retry left, so the number of
				// retries sets the recursion depth.
				DeleteFile(filePath, numOfRetries - 1, retryDelayInMilliseconds);
			}
        }
		
		/*
		*    This code is used to save system information (last modification dates for instance) so that it is kept across server restarts.
		*    It saves it locally as a text file: the item count on the first line, followed by one key|value line per item.
		*/
        public static void StoreDictionary(Dictionary<string, DateTime> dictionary, string filePath)
        {
            // FileMode.Create truncates the file, so the whole list is rewritten each time.
            using (var file = AlphaFS.File.Open(filePath, FileMode.Create, FileAccess.Write))
            using (var outputFile = new StreamWriter(file, Encoding.UTF8))
            {
                outputFile.WriteLine(dictionary.Count);
                foreach (var item in dictionary)
                {
                    // The "O" round-trip format keeps the full precision and the DateTimeKind, and
                    // LoadDictionary parses it with the same format.
                    var value = item.Value.ToString("O");
                    // A key containing '|' still loads back, because the loader splits at the
                    // first '|' and the date text has none.
                    outputFile.WriteLine("{0}|{1}", item.Key, value);
                }
            }
        }

        /// <summary>
        /// A missing file gives an empty list. A bad count line throws FormatException. A bad date
        /// throws, and a file shorter than its count throws NullReferenceException.
        /// </summary>
        public static Dictionary<string, DateTime> LoadDictionary(string filePath)
        {
            var dictionary = new Dictionary<string, DateTime>();
            if (!AlphaFS.File.Exists(filePath))
            {
                return dictionary;
            }

            using (var file = AlphaFS.File.OpenRead(filePath))
            using (var inputFile = new StreamReader(file, Encoding.UTF8))
            {
                //get the collection count for the first line
                var itemCount = 0;
                if (!int.TryParse(inputFile.ReadLine(), out itemCount))
                {
                    throw new FormatException("Count missing from start of file");
                }
                for (var x = 0; x < itemCount; x++)
                {
                    var data = inputFile.ReadLine();
                    var splitLocation = data.IndexOf("|");
                    // Lines with no separator or an empty key are skipped, but they still count
                    // toward the item total.
                    if (splitLocation <= 0)
                    {
                        continue;
                    }

                    var key = data.Substring(0, splitLocation);
                    var value = DateTime.ParseExact(data.Substring(splitLocation + 1), "O", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind);
                    // A repeated key keeps the last value instead of throwing.
                    dictionary[key] = value;
                }
            }
            return dictionary;
        }
		
		/// <summary>
        /// Copies a file from a source file path to a destination file path. This function will attempt to create the destination directory structure if it doesn't exist. 
        /// </summary>
        /// <param name="sourceFilePath">The location of the source file</param>
        /// <param name="destinationFilePath">The location to copy the file to</param>
        /// <param name="overwriteExisting">Flag which indicates whether we should overwrite a destination file path if it already exists</param>
        /// <returns>A boolean indicating whether the file was copied successfully or not</returns>
        public static bool CopyFile(string sourceFilePath, string destinationFilePath, bool overwriteExisting)
        {
            if (!AlphaFS.File.Exists(sourceFilePath))
            {
                return false;
            }

            var destinationFile = new AlphaFS.FileInfo(destinationFilePath);
            if (destinationFile.Exists)
            {
                if (!overwriteExisting)
                {
                    return false;
                }

                // The read-only flag on the target is cleared so the overwrite is not refused.
                destinationFile.Attributes &= ~FileAttributes.ReadOnly;
            }
            else
            {
                // The target folder is created only when the target file does not already exist.
                AlphaFS.Directory.CreateDirectory(AlphaFS.Path.GetDirectoryName(destinationFilePath));
            }

            var sourceFile = new AlphaFS.FileInfo(sourceFilePath);
            try
            {
                sourceFile.CopyTo(destinationFilePath, true);
            }
            catch (IOException)
            {
                Thread.Sleep(1);
                sourceFile.CopyTo(destinationFilePath, true);
            }

            return true;
        }
		
		/// <summary>
		/// Uses base-1024 units rounded to one decimal, keeping the sign: -1536 gives "-1.5 KB".
		/// The zero case must come first because the logarithm of 0 is undefined. long.MinValue
		/// makes Math.Abs throw.
		/// </summary>
		public static string BytesToString(long byteCount)
        {
            if (byteCount == 0)
                return "0B";

            string[] suf = { "Bytes", "KB", "MB", "GB", "TB", "PB", "EB" };
            long bytes = Math.Abs(byteCount);
            var place = Convert.ToInt32(Math.Floor(Math.Log(bytes, 1024)));
            double unitSize = Math.Pow(1024, place);
            double amount = Math.Round(bytes / unitSize, 1);
            var signedAmount = Math.Sign(byteCount) * amount;
            return string.Format("{0} {1}", signedAmount, suf[place]);
        }
    }
}
