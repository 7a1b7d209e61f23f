/*
 * An exception for failed variable lookups that carries the name of the variable that could not be
 * found, separate from the message. The usual constructors are provided, and binary serialization
 * writes and reads VariableName under the key "VariableName" so the name survives crossing a
 * serialization boundary.
 */
using Continua.Shared.Exceptions;
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Continua.Stepping.Variables
{
    [Serializable]
    [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
    public sealed class VariableNotFoundException : ContinuaBaseException
    {
        public string VariableName { get; }
        
        #region Constructors

        public VariableNotFoundException()
        {
        }

        public VariableNotFoundException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// The name is kept apart from the text so callers can read it without parsing the message.
        /// </summary>
        public VariableNotFoundException(string variableName, string message) : base(message)
        {
            VariableName = variableName;
        }

        public VariableNotFoundException(string message, Exception inner)
            : base(message, inner)
        {
        }
        
        public VariableNotFoundException(string variableName, string message, Exception inner) : base(message, inner)
        {
            VariableName = variableName;
        }
        
        #endregion

        #region Serialization


        private VariableNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Reads back the value that GetObjectData stores under the same key.
            VariableName = info.GetString("VariableName");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // The base data is written first, then the extra field, matching what the private
            // constructor reads.
            base.GetObjectData(info, context);
            info.AddValue("VariableName", VariableName);
        }

        #endregion
    }
}
