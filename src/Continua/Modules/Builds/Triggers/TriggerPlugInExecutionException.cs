/*
 * A serializable exception type deriving from ContinuaException; its four constructors only pass
 * their arguments through to the matching base constructors.
 */
using System;
using System.Runtime.Serialization;
using Continua.Common;
using Continua.Shared.Exceptions;

namespace Continua.Modules.Builds.Triggers
{
    [Serializable]
    public class TriggerPlugInExecutionException : ContinuaException
    {
        public TriggerPlugInExecutionException()
            : base()
        {}

        public TriggerPlugInExecutionException(string message)
            : base(message)
        {}

        public TriggerPlugInExecutionException(string message, Exception inner)
            : base(message, inner)
        {}

        /// <summary>
        /// Deserialization constructor that the runtime serialization formatters call to rebuild
        /// the exception from SerializationInfo; without it, a type marked Serializable fails to
        /// deserialize.
        /// </summary>
        protected TriggerPlugInExecutionException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {}
    }
}
