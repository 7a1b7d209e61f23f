using System;


namespace Continua.Web.Builds.Utils
{
    /// <summary>
    /// Static type that contain some helper methods on this subject.
    /// </summary>
    public static class MimeType
    {
        /// <summary>
        /// Guess what the MIME type is given filename.
        /// </summary>
        /// <param name="filename">Test file name</param>
        /// <returns>String with the MIME type.</returns>
        public static string GetByFilename(string filename)
        {
            if (filename == null)
            {
                throw new ArgumentNullException("filename");
            }
            // A name with no extension gives an empty string here, which then resolves to the
            // fallback type.
            string extension = Alphaleonis.Win32.Filesystem.Path.GetExtension(filename).ToLower();
            return GetByExtension(extension);
        }

        /// <summary>
        /// Guess what the MIME content type is given extension.
        /// </summary>
        /// <param name="extension">Example ".txt".</param>
        /// <returns>The MIME content type as string.</returns>
        public static string GetByExtension(string extension)
        {
            if (extension == null)
            {
                throw new ArgumentNullException("extension");
            }
            string type = null;
            try
            {
                // Any registry failure, such as denied access, is swallowed so the lookup falls
                // through to the built-in list.
                type = MimeType.GetByExtensionFromRegistry(extension);
            }
            catch
            {
            }
            if (type == null)
            {
                type = Continua.Shared.Utils.MimeType.GetByExtension(extension);
            }
            // A null from both the registry and the built-in list ends here, so callers always get
            // a non-null string.
            return type ?? "application/unknown";
        }

        private static string GetByExtensionFromRegistry(string extension)
        {
            string contentType = null;
            // Registry keys under ClassesRoot are named with the leading dot, so "txt" becomes
            // ".txt" before the lookup.
            if (!extension.StartsWith("."))
            {
                extension = "." + extension;
            }
            using (Microsoft.Win32.RegistryKey registryKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(extension))
            {
                if (registryKey != null)
                {
                    // The "as string" cast yields null when the value is missing or not a string,
                    // which sends the caller to the fallback.
                    contentType = registryKey.GetValue("Content Type") as string;
                }
            }
            return contentType;
        }
    }
}
