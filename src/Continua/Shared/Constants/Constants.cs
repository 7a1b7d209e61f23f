using System;
using System.IO;
using Continua.Shared.Configuration;

namespace Continua.Shared.Constants
{
    /// <summary>
    /// Values shared by the server and the agent. Not sealed: each module's own Constants derives
    /// from it.
    /// </summary>
    public class Constants
    {
        public static readonly Version ProductVersion = typeof(Constants).Assembly.GetName().Version;

        /// <summary>
        /// The folder the running program was installed in.
        /// </summary>
        public static readonly string ApplicationDirectoryPath = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// The machine-wide data folder, under which the agent and server keep their files.
        /// </summary>
        public static readonly string ApplicationDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Continua");

        public static readonly string HashSalt = AppConfig.HashSalt;
        public static readonly string SymmetricEncryptionKey = AppConfig.SymmetricEncryptionKey;
        public static readonly string SymmetricEncryptionVector = AppConfig.SymmetricEncryptionVector;

        public static readonly DateTime MinDateTimeUtc = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
        public static readonly DateTime MinDateTimeLocal = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Local);

        /// <summary>
        /// The earliest date a SQL Server datetime column holds.
        /// </summary>
        public static readonly DateTime MinSqlDateTimeUtc = new DateTime(1753, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        public static readonly DateTime MinSqlDateTimeLocal = new DateTime(1753, 1, 1, 0, 0, 0, DateTimeKind.Local);

        /// <summary>
        /// The longest namespace, name, value and description a stored variable or property may have, as the database columns hold them.
        /// </summary>
        public static class VariableDescriptor
        {
            public const int MAX_NAMESPACE_LENGTH = 128;
            public const int MAX_NAME_LENGTH = 128;
            public const int MAX_VALUE_AND_SCHEMA_LENGTH = 10485760;
            public const int MAX_DESCRIPTION_LENGTH = 1024;
        }

        public static class Time
        {
            public const int SecondsPerMinute = 60;
        }
    }
}
