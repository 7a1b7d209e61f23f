namespace Continua.API.PlugIns
{
    /// <summary>
    /// Contract that every plug-in implements. Serialization calls Loaded(true) after reading a
    /// plug-in.
    /// </summary>
    public interface IPlugIn
    {
        /// <summary>
        /// These return false when the named property cannot be handled.
        /// </summary>
        bool SetProtectedPropertyValue(string propertyName, string value);
        bool GetProtectedPropertyValue(string propertyName, out string value);

        //This method is called when the plugin is deserialized, or when the plugin is created
        void Loaded(bool deserialized);

        bool GetEncryptedPropertyValue(string propertyName, out string value);

        bool GetDecryptedPropertyValue(string propertyName, out string value);

    }
}
