using Continua.Shared.Extensions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using System.Text;

namespace Continua.Shared.Utils
{
    /// <summary>
    /// A utility class for environment variables.
    /// </summary>
    public static class EnvironmentVariableUtilities
    {
        #region Private Fields

        /// <summary>
        /// Cached variables can lag user or machine changes by up to this many seconds.
        /// </summary>
        private const int _cacheExpirationInSeconds = 5;
        private const string _cacheKey = "EnvironmentVariables";
        private static readonly object _cacheLock = new object();

        #endregion Private Fields

        #region Public Methods

        /// <summary>
        /// Expands the environment variables in the text.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <returns>The new string with environment variables expanded.</returns>
        public static string ExpandEnvironmentVariables(string text)
        {
            // Scans once and treats text between two '%' as a name; text must not be null. With X
            // set to 1, "a%X%b" becomes "a1b".
            var pos = 0;
            var isInVariable = false;
            var length = text.Length;
            var sb = new StringBuilder(length);
            var token = new StringBuilder(10);

            while (pos < length)
            {
                var ch = text[pos++];

                switch (ch)
                {
                    case '%':

                        if (isInVariable)
                        {
                            var varName = token.ToString();
                            var value = GetLatestEnvironmentVariableValue(varName);

                            // A name with no value is put back with both percent signs, so unknown
                            // variables stay unexpanded.
                            sb.Append(value == null ? "%" + varName + "%" : value);
                            isInVariable = false;
                            token.Clear();
                        }
                        else
                        {
                            isInVariable = true;
                        }

                        break;

                    default:

                        if (isInVariable)
                        {
                            token.Append(ch);
                        }
                        else
                        {
                            sb.Append(ch);
                        }

                        break;
                }
            }

            // An unmatched '%' is emitted back with its trailing text, so "50%off" comes out
            // unchanged.
            if (isInVariable)
            {
                sb.Append($"%{token.ToString()}");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Gets the latest value for environment variable by looking up the order from user, machine, then the current process
        /// </summary>
        /// <param name="name">The environment variable name.</param>
        /// <returns></returns>
        public static string GetLatestEnvironmentVariableValue(string name)
        {
            // Looks in user, then machine, then process. For USERNAME an empty user value skips
            // the machine store and goes straight to the process value.
            var lowerName = name.ToLower();

            // (note: This mimics windows behavior when deciding which environment variable to use)
            var value = Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.User);

            if (string.IsNullOrEmpty(value) && lowerName != "username")
            {
                value = Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.Machine);
            }
            else if (lowerName == "path")
            {
                // Only reached for PATH when the user value is non-empty: machine "C:\A" and user
                // "C:\B" give "C:\A;C:\B", so machine entries come first.
                var machinePath = Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.Machine);
                if (!string.IsNullOrWhiteSpace(machinePath))
                    value = machinePath.AddTrailingPathDelimiter(";") + value;
            }

            if (string.IsNullOrEmpty(value))
            {
                value = Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.Process);
            }

            return value;
        }

        /// <summary>
        /// Gets the user or machine environment variables.
        /// </summary>
        /// <returns></returns>
        public static Dictionary<string, string> GetUserOrMachineEnvironmentVariables()
        {
            // The result dictionary compares keys case-sensitively, so duplicates that differ only
            // in case are removed by hand to keep one entry per name.
            var variables = new Dictionary<string, string>();

            // Get the machine vars first
            foreach (DictionaryEntry variable in Environment.GetEnvironmentVariables(EnvironmentVariableTarget.Machine))
            {
                var key = variable.Key.ToString().ToLower();

                // Remove the first key found that is case insensitive
                RemoveItemsWithKeyInDifferentCase(variables, key);

                // Machine keys are lowercased, so a user key with any casing replaces the machine
                // entry below.
                variables[key] = variable.Value.ToString();
            }

            // Then override machine vars with user vars that are found with the machine
            foreach (DictionaryEntry variable in Environment.GetEnvironmentVariables(EnvironmentVariableTarget.User))
            {
                // User keys keep their original casing, so keys in the result can be mixed case.
                var key = variable.Key.ToString();

                // Remove the first key found that is case insensitive
                var machineValue = RemoveItemsWithKeyInDifferentCase(variables, key);

                // If the key are PATH we need to combine the values because we want to prioritize the user value
                if (key.ToLower() == "path")
                {
                    if (!string.IsNullOrWhiteSpace(machineValue))
                        variables[key] = machineValue.AddTrailingPathDelimiter(";") + variable.Value?.ToString();
                    else if (variables.ContainsKey(key))
                        variables[key] = variables[key].AddTrailingPathDelimiter(";") + variable.Value.ToString();
                    else
                        variables[key] = variable.Value.ToString();
                }
                else
                    variables[key] = variable.Value.ToString();
            }

            return variables;
        }

        /// <summary>
        /// Method to remove keys that are the same but we don't care about the case
        /// </summary>
        /// <param name="dict"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        private static string RemoveItemsWithKeyInDifferentCase(Dictionary<string, string> dict, string key)
        {
            // Removes keys equal to key ignoring case but not exactly equal, and returns the value
            // of the first one removed. Returns null when none match. An exact-case match is left
            // in place.
            string value = null;
            List<String> keys = dict
                .Where(x => x.Key != key && x.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
                .Select(x => x.Key).ToList();
            if (keys.Count > 0)
            {
                value = dict[keys[0]];
                foreach (string k in keys)
                {
                    dict.Remove(k);
                }
            }
            return value;
        }

        /// <summary>
        /// Gets the user or machine environment variables.
        /// </summary>
        /// <returns></returns>
        public static Dictionary<string, string> GetCachedUserOrMachineEnvironmentVariables()
        {
            // Every caller within the expiry window gets the same dictionary instance, so callers
            // must not modify it.
            var cachedVars = MemoryCache.Default.Get(_cacheKey) as Dictionary<string, string>;
            if (cachedVars != null)
            {
                return cachedVars;
            }

            // The cache is read again under the lock so that only one thread rebuilds it after
            // expiry. The others reuse that result.
            lock (_cacheLock)
            {
                cachedVars = MemoryCache.Default.Get(_cacheKey) as Dictionary<string, string>;
                if (cachedVars != null)
                {
                    return cachedVars;
                }

                cachedVars = GetUserOrMachineEnvironmentVariables();

                // Absolute expiration refreshes the values every few seconds however often they
                // are read.
                MemoryCache.Default.Set(_cacheKey, cachedVars, new CacheItemPolicy()
                {
                    AbsoluteExpiration = DateTimeOffset.UtcNow.AddSeconds(_cacheExpirationInSeconds)
                });
            }

            return cachedVars;
        }

        #endregion Public Methods
    }
}
