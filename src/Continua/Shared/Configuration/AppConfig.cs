/*
 * Reads the Continua settings once, when the type is first used. The static constructor loads the
 * custom configuration section and pulls five values out of appSettings through
 * GetAppSettingValueOrDefault. That helper opens the executable's configuration file on every call
 * and converts the stored text to the requested type. It can also write a default back into the
 * file and refresh the cached appSettings. Later edits to the file do not show in these
 * properties, because they are set only in the static constructor.
 */
using System;
using System.Configuration;
using System.Globalization;

namespace Continua.Shared.Configuration
{
    public static class AppConfig
    {
        private const string SectionName = "continua-configuration";
        /// <summary>
        /// Null when the section named by SectionName is not declared or is not a
        /// ContinuaConfigurationSection, since the result comes through an as cast.
        /// </summary>
        public static ContinuaConfigurationSection Current { get; }

        // Configuration options

        public static Common.Enums.RepositoryServerSideScriptExecutionOption ExecuteRepositoryServerSideScripts { get; }
        public static int MaxAgentServerClockSkewInMinutes { get; }
        public static string HashSalt { get; }
        public static string SymmetricEncryptionKey { get; }
        public static string SymmetricEncryptionVector { get; }


        static AppConfig()
        {
            Current = ConfigurationManager.GetSection(SectionName) as ContinuaConfigurationSection;

            // A missing key gives 0, and so does a value that fails to parse, such as "abc",
            // through the catch.
            MaxAgentServerClockSkewInMinutes = GetAppSettingValueOrDefault<int>("Continua.MaxAgentServerClockSkewInMinutes", 0);
            ExecuteRepositoryServerSideScripts = GetAppSettingValueOrDefault("Continua.ExecuteRepositoryServerSideScripts", default(Common.Enums.RepositoryServerSideScriptExecutionOption));
            HashSalt = GetAppSettingValueOrDefault<string>("Continua.HashSalt", null);
            SymmetricEncryptionKey = GetAppSettingValueOrDefault<string>("Continua.SymmetricEncryptionKey", null);
            SymmetricEncryptionVector = GetAppSettingValueOrDefault<string>("Continua.SymmetricEncryptionVector", null);
        }

        public static T GetAppSettingValueOrDefault<T>(string name, T defaultValue, bool setMissingValueToDefault = false, bool setEmptyValueToDefault = false)
        {
            try
            {
                var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                var settings = config.AppSettings.Settings;

                var element = settings[name];
                if (element == null)
                {
                    if (setMissingValueToDefault)
                    {
                        if (defaultValue != null)
                        {
                            settings.Add(name, defaultValue.ToString());
                            config.Save(ConfigurationSaveMode.Modified);
                            ConfigurationManager.RefreshSection("appSettings");
                        }
                    }

                    return defaultValue;
                }

                var value = element.Value;
                // The value is written back only when the flag is set and there is a non-null
                // default to write. Otherwise blank text goes on to conversion: for int that
                // throws and ends in default(T), while for string it returns the blank text
                // itself.
                if (String.IsNullOrWhiteSpace(value) && setEmptyValueToDefault && defaultValue != null)
                {
                    element.Value = defaultValue.ToString();
                    config.Save(ConfigurationSaveMode.Modified);
                    ConfigurationManager.RefreshSection("appSettings");

                    return defaultValue;
                }

                // Enum.Parse accepts member names or numeric text and is case-sensitive here.
                if (typeof(T).IsEnum)
                {
                    return (T)Enum.Parse(typeof(T), value);
                }

                return (T)Convert.ChangeType(value, typeof(T), CultureInfo.CurrentCulture);
            }
            catch
            {
                // Any exception is swallowed and default(T) is returned, not defaultValue. This
                // covers opening or saving the file and parsing the value.
                return default;
            }
        }
    }
}
