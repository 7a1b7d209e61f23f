/*
 * Exception for a failure inside a build event handler plug-in. Its constructors take a message
 * and an optional inner exception, and can also record the plug-in name and fully qualified type
 * name inherited from PlugInExecutionException.
 */
namespace Continua.Shared.Exceptions
{
	using System;

	using Continua.Shared.Exceptions;

	[Serializable]
	public class BuildEventHandlerPlugInExecutionException : PlugInExecutionException
	{
		public BuildEventHandlerPlugInExecutionException()
		{
		}

		public BuildEventHandlerPlugInExecutionException(string message):base(message)
		{
			
		}

        /// <summary>
        /// Chains to the message-only constructor and then stores the two identifying values, which
        /// the shorter constructors leave unset.
        /// </summary>
        public BuildEventHandlerPlugInExecutionException(string message, string plugInName, string fullyQualifiedTypeName)
            : this(message)
        {
            PlugInName = plugInName;
            FullyQualifiedTypeName = fullyQualifiedTypeName;
        }

        public BuildEventHandlerPlugInExecutionException(string message, Exception inner):
            base(message, inner)
        {

        }

        /// <summary>
        /// Same as the three-string form but keeps the inner exception as the cause.
        /// </summary>
        public BuildEventHandlerPlugInExecutionException(string message, Exception inner, string plugInName, string fullyQualifiedTypeName)
            : this(message, inner)
        {
            PlugInName = plugInName;
            FullyQualifiedTypeName = fullyQualifiedTypeName;
        }
	}
}
