/*
 * SshCredentialsManager throws this when the SSH server cannot be reached or rejects a request.
 */
using System;
using Continua.Shared.Exceptions;

namespace Continua.Modules.Builds.Agents.SSH
{
    [Serializable]
    public class SshServerException : ContinuaException
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public SshServerException(string m) : base(m) { }
    }
}
