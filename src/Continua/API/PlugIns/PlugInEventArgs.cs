/*
 * Event data that pairs a plug-in's Type with its description; the type is fixed, while the
 * description can be replaced.
 */
using System;

namespace Continua.API.PlugIns
{
    public class PlugInEventArgs : EventArgs
    {
        public PlugInEventArgs(Type type, PlugInDescription description)
        {
            Type = type;
            Description = description;
        }

        public Type Type { get; private set; }

        public PlugInDescription Description { get; set; }
    }
}
