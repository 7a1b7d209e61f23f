/*
 * Describes one logger by type name, level and option text, and builds it. Name is resolved with
 * Type.GetType, which throws if the type cannot be found. The instance is then made through its
 * parameterless constructor.
 */
using Continua.Shared.Logging;
using System;
using System.Configuration;

namespace Continua.Shared.Configuration
{
    public class LoggerConfigurationElement : ConfigurationElement
    {
        [ConfigurationProperty("name", IsRequired = true)]
        public string Name => (string)this["name"];

        [ConfigurationProperty("level", IsRequired = false, DefaultValue = Level.Information)]
        public Level Level => (Level)this["level"];

        [ConfigurationProperty("options", IsRequired = false)]
        public string Options => (string)this["options"];

        public Type GetLoggerType()
        {
            return Type.GetType(Name, true);
        }

        public ILogger CreateInstance()
        {
            var logger = Activator.CreateInstance(GetLoggerType()) as ILogger;

            // An object that does not implement ILogger comes back as null, with Level and Options
            // left unset.
            if (logger == null)
            {
                return logger;
            }

            logger.Level = Level;
            logger.Options = Options;

            return logger;
        }
    }
}
