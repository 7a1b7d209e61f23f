/*
 * Pairs a text plug-in with a namespace through the generic property-collector descriptor base.
 */
using Continua.Shared.Descriptors;

namespace Continua.Modules.Builds.PropertyCollectors.PlugIns
{
    public class TextDescriptor : PropertyCollectorDescriptor<TextPlugIn>
    {
        /// <summary>
        /// The lambda hands the base a factory that builds a new TextDescriptor from a namespace
        /// and plug-in.
        /// </summary>
        public TextDescriptor(string @namespace, TextPlugIn plugin) : base(@namespace, plugin, (n, p) => new TextDescriptor(n, p))
        {

        }
    }
}
