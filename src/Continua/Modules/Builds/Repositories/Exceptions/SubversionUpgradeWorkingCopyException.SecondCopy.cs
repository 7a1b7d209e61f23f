using System;
using System.ComponentModel.DataAnnotations;

using Continua.Modules.Builds.Repositories.Exceptions;
using Continua.Shared.Data;
using Continua.Shared.Exceptions;

namespace Continua.Modules.Builds.Repositories.Exceptions
{
    /// <summary>
    /// Represents error returned when upgrading a Subversion working copy fails.
    /// </summary>
    internal class SubversionUpgradeWorkingCopyException : SubversionException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SubversionUpgradeWorkingCopyException"/> class.
        /// </summary>
        public SubversionUpgradeWorkingCopyException()
        {
            // -1 marks that no Subversion error code was supplied, distinguishing this case from
            // one where the caller passed a code.
            SVNErrorCode = -1;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SubversionUpgradeWorkingCopyException"/> class.
        /// </summary>
        public SubversionUpgradeWorkingCopyException(string message)
            : base(message)
        {
            SVNErrorCode = -1;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SubversionUpgradeWorkingCopyException"/> class.
        /// </summary>
        public SubversionUpgradeWorkingCopyException(string message, Exception inner)
            : base(message, inner)
        {
            SVNErrorCode = -1;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SubversionUpgradeWorkingCopyException"/> class.
        /// </summary>
        public SubversionUpgradeWorkingCopyException(string message, int errorCode)
            : this(message)
        {
            // The chained constructor sets -1 before this body runs, so this line replaces the
            // default with the caller's code.
            SVNErrorCode = errorCode;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SubversionUpgradeWorkingCopyException"/> class.
        /// </summary>
        public SubversionUpgradeWorkingCopyException(string message, Exception inner, int errorCode)
            : this(message, inner)
        {
            // Same ordering as the overload without an inner exception: the inner exception goes
            // to the base, then the chained default is overwritten here.
            SVNErrorCode = errorCode;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SubversionUpgradeWorkingCopyException"/> class.
        /// </summary>
        public SubversionUpgradeWorkingCopyException(string message, int errorCode, string output)
            : this(message, errorCode)
        {
            // The three-argument chain first sets the message, then the error code, and only then
            // the captured output; a null output is stored as null.
            Output = output;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SubversionUpgradeWorkingCopyException"/> class.
        /// </summary>
        public SubversionUpgradeWorkingCopyException(string message, Exception inner, int errorCode, string output)
            : this(message, inner, errorCode)
        {
            Output = output;
        }
    }
}
