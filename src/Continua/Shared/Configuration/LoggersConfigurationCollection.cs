/*
 * Concrete logger collection that creates LoggerConfigurationElement entries and keys each by its
 * Name, so the configured type name identifies a logger within the collection.
 */
namespace Continua.Shared.Configuration
{
    public class LoggersConfigurationCollection : ConfigurationElementCollection<LoggerConfigurationElement, string>
    {

        protected override LoggerConfigurationElement CreateElement()
        {
            return new LoggerConfigurationElement();
        }

        protected override string GetKeyFromElement(LoggerConfigurationElement element)
        {
            return element.Name;
        }
    }
}
