/*
 * Exception for a plug-in that fails to load, which can name the plug-in type. TypeName survives
 * serialization through GetObjectData and the private serialization constructor.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

using Continua.Shared.Exceptions;

namespace Continua.API.PlugIns
{
    [Serializable]
    [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
    public sealed class PlugInLoadException : ContinuaException
    {
        public string TypeName { get; }

        public PlugInLoadException()
        {
        }

        public PlugInLoadException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Constructors that take no typeName leave TypeName null.
        /// </summary>
        public PlugInLoadException(string typeName, string message) : base(message)
        {
            TypeName = typeName;
        }

        public PlugInLoadException(string message, Exception inner) : base(message, inner)
        {
        }

        public PlugInLoadException(string typeName, string message, Exception inner) : base(message, inner)
        {
            TypeName = typeName;
        }

        private PlugInLoadException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // Reads the value that GetObjectData stored under the key "TypeName", so both sides
            // must use the same key for deserialization to succeed.
            TypeName = info.GetString("TypeName");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Base data is added first so the standard exception fields are kept alongside
            // TypeName.
            base.GetObjectData(info, context);
            info.AddValue("TypeName", TypeName);
        }
    }
}
