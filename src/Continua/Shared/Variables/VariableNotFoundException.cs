/*
 * Exception raised when a variable lookup or assignment fails, carrying the unresolved name in
 * VariableName and keeping it across serialization.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;
using Continua.Shared.Exceptions;

namespace Continua.Shared.Variables
{
    [Serializable]
    [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
    public sealed class VariableNotFoundException : ContinuaException
    {
        /// <summary>
        /// Null when built with a constructor that takes no variable name.
        /// </summary>
        public string VariableName { get; }
        #region contructors
        public VariableNotFoundException() { }
        public VariableNotFoundException(string message) : base(message) { }
        public VariableNotFoundException(string variableName, string message) : base(message)
        {
            VariableName = variableName;
        }
        public VariableNotFoundException(string message, Exception inner) : base(message, inner) { }
        public VariableNotFoundException(string variableName, string message, Exception inner) : base(message, inner)
        {
            VariableName = variableName;
        }
        /// <summary>
        /// Reads the same "VariableName" key that GetObjectData writes, so the name survives a
        /// serialize-deserialize round trip; renaming either key alone breaks that.
        /// </summary>
        private VariableNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            VariableName = info.GetString("VariableName");
        }
        #endregion
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("VariableName", VariableName);  
        }
    }
}
