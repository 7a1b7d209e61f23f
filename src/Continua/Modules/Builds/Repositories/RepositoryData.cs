/*
 * Holds the stored polling state for one repository: the repository plug-in kept as an XML string,
 * details of the last changeset seen, check timestamps, and a string-to-string dictionary of
 * plug-in state kept as JSON. The PlugIn property deserializes PlugInString on its first read and
 * caches the object. Setting PlugIn serializes it again at once, so the stored string follows the
 * object. RepositoryStateStored turns the dictionary into JSON on read. On write it replaces the
 * dictionary's contents and also accepts an older newline-separated name=value format.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Caching;
using Continua.API.PlugIns;
using Continua.Plugins.DTO;
using Continua.Shared;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using Continua.Modules.Builds.API.Repositories;

namespace Continua.Modules.Builds.Repositories
{
    public class RepositoryData
    {
        /// <summary>
        /// LatestCachedUpdate starts at the minimum SQL date rather than null. LastChangeSetID
        /// starts at -1, the same value RepositoryExecutionContext returns when it has no data
        /// object.
        /// </summary>
        public RepositoryData()
        {
            LatestCachedUpdate = Constants.MinSqlDateTimeUtc;
            LastChangeSetID = -1;
            _keyValuePairs = new Dictionary<string, string>();
        }

        public virtual int Id { get; set; }

        [Required]
        public virtual RepositoryPlugIn PlugIn
        {
            get
            {
                // The cache is rebuilt only while it is null, so changing PlugInString after the
                // first read does not change the object returned here.
                if (_repositoryPlugIn == null)
                {
                    if (PlugInString == null)
                    {
                        return null;
                    }
                    _repositoryPlugIn = PluginXMLSerializer<RepositoryPlugIn>.Deserialize(PlugInString);
                }
                return _repositoryPlugIn;
            }
            set
            {
                _repositoryPlugIn = value;
                PlugInString = PluginXMLSerializer<RepositoryPlugIn>.Serialize(_repositoryPlugIn);
            }
        }
        [Required]
        [StringLength(10485760)]
        public virtual string PlugInString { get; set; }

        public virtual DateTime? LatestCachedUpdate { get; set; }

        public virtual DateTime? LastChecked { get; set; }

        public virtual DateTime? LastChangeSetDateTime { get; set; }

        public virtual int LastChangeSetID { get; set; }

        [StringLength(256)]
        public virtual string LastChangeSetRevision { get; set; }

        [StringLength(1024)]
        public virtual string LastChangeSetBranch { get; set; }

        /// <summary>
        /// Returns the live dictionary, so callers edit it in place; a later write to
        /// RepositoryStateStored may swap in a new instance, leaving earlier references pointing at
        /// the old one.
        /// </summary>
        public virtual Dictionary<string, string> RepositoryState
        {
            get { return _keyValuePairs; }
        }

        public virtual string RepositoryStateStored
        {
            get { return ObjectToJson.ToJson(_keyValuePairs); }
            set
            {
                // Clearing first means null or empty input leaves an empty state rather than the
                // previous entries.
                _keyValuePairs.Clear();
                if (string.IsNullOrEmpty(value))
                    return;
                // Any text that does not begin with "{" is taken to be the older format instead of
                // JSON.
                if (!value.StartsWith("{"))
                {
                    Log.Write.Warning("Repository Data", "Unable to deserialise repository data. Trying old format.");
#pragma warning disable CA1031 // Do not catch general exception types
                    try
#pragma warning restore CA1031 // Do not catch general exception types
                    {
                        // In the older format, each non-empty line "name=value" becomes key
                        // "Ext:name"; e.g. "a=1\nb=2" gives Ext:a→1 and Ext:b→2. Lines with no '='
                        // or more than one are skipped, and for a repeated name the first value is
                        // kept.
                        foreach (var raw in value.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            var split = raw.Split(new[] { '=' });
                            var key = $"Ext:{split[0]}";
                            if (!_keyValuePairs.ContainsKey(key) && split.Length == 2)
                            {
                                _keyValuePairs.Add(key, split[1]);
                            }
                        }
                    }
                    catch
                    {
                        // ignore error
                    }
                    return;
                }
                // If FromJson returns null, the dictionary stays empty from the earlier Clear.
                var result = ObjectToJson.FromJson<Dictionary<string, string>>(value);
                if (result != null)
                {
                    _keyValuePairs = result;
                }
            }
        }

        private Dictionary<string, string> _keyValuePairs;
        private RepositoryPlugIn _repositoryPlugIn;
    }
}
