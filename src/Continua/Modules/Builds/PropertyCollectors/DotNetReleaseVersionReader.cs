/*
 * Reads .NET release versions of the sdk or runtime kind from a JSON array in
 * dotNetCoreReleases.json in the application's base directory and returns them as strings.
 * GetVersions is a lazy iterator: it yields Default first, loads the file through LoadReleases
 * only when no array is cached, and then walks each release object. The parsed array lives in a
 * static field shared by all callers. A missing, unreadable or unparsable file leaves that field
 * unset, so the next enumeration tries to load the file again.
 */
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Continua.Modules.Builds.PropertyCollectors
{
    public static class DotNetReleaseVersionReader
    {
        /// <summary>
        /// The member names are used exactly as written in the JSON keys, so sdk looks up
        /// version-sdk and version-sdk-display; renaming a member changes which keys are read.
        /// </summary>
        public enum VersionType { sdk, runtime };
        /// <summary>
        /// Cache of the parsed release array; it stays null until a load reaches the parse step.
        /// </summary>
        private static JArray _releasesJArray;
        private const string _logCategory = "DotNetReleaseVersionReader";

        /// <summary>
        /// Because of yield, nothing runs until the caller enumerates, including the default for
        /// log and the file load. Nothing here removes duplicates, so two releases with the same
        /// version string yield it twice.
        /// </summary>
        public static IEnumerable<string> GetVersions(VersionType versionType, ILogger log = null)
        {
            if (log == null) { log = Log.Write; }
            // This is yielded before any file access, so even with no file the sequence holds this
            // one entry.
            yield return "Default"; //always support the default options

            if (_releasesJArray == null &&  !LoadReleases(log))
            {
                yield break;
            }

            foreach (JToken releaseJToken in _releasesJArray)
            {
                string versionKeyName = Enum.GetName(typeof(VersionType), versionType);

                string versionNumber = null;
                string versionString = null;

                JToken versionToken = releaseJToken["version" + "-" + versionKeyName];
                if (versionToken != null)
                {
                    versionNumber = versionToken.Value<string>();
                }

                // The display form wins when it is not blank. For example, a release with
                // version-sdk 3.1.100 and an absent or empty version-sdk-display yields 3.1.100.
                JToken versionDisplayToken = releaseJToken["version" + "-" + versionKeyName+"-display"];
                if(versionDisplayToken != null)
                {
                    versionString = versionDisplayToken.Value<string>();
                }

                //fall back to numbers 
                if(string.IsNullOrWhiteSpace(versionString))
                {
                    versionString = versionNumber;
                }

                // Releases with neither key, or with only blank values, are skipped rather than
                // yielded as empty strings.
                if(!string.IsNullOrWhiteSpace(versionString))
                {
                    yield return versionString;
                }
            }
        }

        /// <summary>
        /// Every failure path logs an error and returns false, so the caller stops after Default
        /// instead of seeing an exception.
        /// </summary>
        private static bool LoadReleases(ILogger log)
        {
            // Resolved against the application's base directory, not the current working
            // directory.
            string releaseJSONfilePath = PathUtilities.Combine(AppDomain.CurrentDomain.BaseDirectory, "dotNetCoreReleases.json");
            if (!Alphaleonis.Win32.Filesystem.File.Exists(releaseJSONfilePath))
            {
                log.Error(_logCategory, $"The file '{releaseJSONfilePath}' does not exist. It should contain a JSON array of .NetCore releases.");
                return false;
            }

            string jsonString;
            // Read errors are caught and logged here rather than thrown to the enumerating caller.
            try
            {
                jsonString = Alphaleonis.Win32.Filesystem.File.ReadAllText(releaseJSONfilePath);
                if (string.IsNullOrWhiteSpace(jsonString))
                {
                    log.Error(_logCategory, $"The file '{releaseJSONfilePath}' is empty. It should contain a JSON array of .NetCore releases.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                log.Error(_logCategory, $"An error occurred while reading the file '{releaseJSONfilePath}' which should contain a JSON array of .NetCore releases: {ex.Message}");
                return false;
            }

            try
            {
                // JArray.Parse throws when the root of the text is not an array, and that
                // exception lands in the catch below.
                _releasesJArray = JArray.Parse(jsonString);
                // An empty array is treated as a failure and logged the same way as a missing one.
                if (_releasesJArray == null || _releasesJArray.Count < 1)
                {
                    log.Error(_logCategory, $"The file '{releaseJSONfilePath}' does not contain an array or the array is empty. It should contain a JSON array of .NetCore releases.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                log.Error(_logCategory, $"An error occurred while parsing the file '{releaseJSONfilePath}' which should contain a JSON array of .NetCore releases: {ex.Message}");
                return false;
            }

            //all good
            return true;
        }
    }
}
