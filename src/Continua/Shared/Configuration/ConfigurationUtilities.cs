/*
 * Small helpers over appSettings. One reads the running application's cached settings and one
 * forwards to AppConfig's reader. The third writes a value into the executable's configuration
 * file and saves and refreshes the section only when something changed.
 */
using System;
using System.Configuration;
using System.Globalization;

namespace Continua.Shared.Configuration
{
    public static class ConfigurationUtilities
    {
        public static T GetWebAppSettingValueOrDefault<T>(string name, T defaultValue)
        {
            var value = ConfigurationManager.AppSettings[name];
            // Missing and empty both give defaultValue, but whitespace-only text is passed to
            // conversion. There is no catch here, so a value that cannot convert throws.
            if (String.IsNullOrEmpty(value))
            {
                return defaultValue;
            }

            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.CurrentCulture);
        }

        public static T GetAppSettingValueOrDefault<T>(string name, T defaultValue, bool setMissingValueToDefault = false, bool setEmptyValueToDefault = false)
        {
            return AppConfig.GetAppSettingValueOrDefault(name, defaultValue, setMissingValueToDefault, setEmptyValueToDefault);
        }

        public static bool SetAppSettingValue(string name, string value)
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            var settings = config.AppSettings.Settings;

            var element = settings[name];
            bool changed = false;
            if (element == null)
            {
                // Add to collection
                settings.Add(name, value);
                changed = true;
            }
            else
            {
                // Change value
                if (element.Value != value)
                {
                    element.Value = value;
                    changed = true;
                }
            }

            if (changed)
            {
                config.Save(ConfigurationSaveMode.Modified);
                // Refreshing makes the next ConfigurationManager.AppSettings read see the saved
                // value instead of the cached one.
                ConfigurationManager.RefreshSection("appSettings");
            }

            return changed;
        }
    }
}
