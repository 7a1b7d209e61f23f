using Continua.Shared.Exceptions;
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Continua.Modules.Builds.API.Repositories
{
    /// <summary>
    /// Exception that is raised when the execution of a repository plugin fails.
    /// </summary>
    internal class RepositoryPlugInExecutionException : ContinuaBaseException
    {
        /// <summary>
        /// Constructs a new <see cref="RepositoryPlugInExecutionException"/>.
        /// </summary>
        public RepositoryPlugInExecutionException() { }

        /// <summary>
        /// Constructs a new <see cref="RepositoryPlugInExecutionException"/> with a specific message.
        /// </summary>
        /// <param name="message">The message of the exception.</param>
        public RepositoryPlugInExecutionException(string message)
            : base(message) { }

        /// <summary>
        /// Constructs a new <see cref="RepositoryPlugInExecutionException"/> with a specific message, name of plugin and type name of plugin.
        /// </summary>
        /// <param name="message">The message of the exception.</param>
        /// <param name="plugInName">The name of the plugin.</param>
        /// <param name="fullyQualifiedTypeName">The fully qualified type name of the plugin.</param>
        public RepositoryPlugInExecutionException(string message, string plugInName, string fullyQualifiedTypeName)
            : this(message)
        {
            // Chaining to this(message) sets only the message, so these two assignments are the
            // only place the plug-in details are set. The constructors that lack these parameters
            // leave both properties null.
            PlugInName = plugInName;
            FullyQualifiedTypeName = fullyQualifiedTypeName;
        }

        /// <summary>
        /// Constructs a new <see cref="RepositoryPlugInExecutionException"/> with a specific message and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">The message of the exception.</param>
        /// <param name="inner">The inner exception that is the cause of the exception.</param>
        public RepositoryPlugInExecutionException(string message, Exception inner)
            : base(message, inner) { }

        /// <summary>
        /// Constructs a new <see cref="RepositoryPlugInExecutionException"/> with a specific message, name of plugin, type name of plugin and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">The message of the exception.</param>
        /// <param name="inner">The inner exception that is the cause of the exception.</param>
        /// <param name="plugInName">The name of the plugin.</param>
        /// <param name="fullyQualifiedTypeName">The fully qualified type name of the plugin.</param>
        public RepositoryPlugInExecutionException(string message, Exception inner, string plugInName, string fullyQualifiedTypeName)
            : this(message, inner)
        {
            // Chaining through (message, inner) keeps the underlying cause alongside the plug-in
            // details.
            PlugInName = plugInName;
            FullyQualifiedTypeName = fullyQualifiedTypeName;
        }

        /// <summary>
        /// Constructs a new <see cref="RepositoryPlugInExecutionException"/>.
        /// </summary>
        /// <param name="info">The <see cref="SerializationInfo"/> that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The <see cref="StreamingContext"/> that contains contextual information about the source or destination.</param>
        protected RepositoryPlugInExecutionException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // These names must match the ones written in GetObjectData. GetString throws if a name
            // is missing, so renaming one side alone breaks restoring the exception. A null
            // property is written as null and read back as null.
            PlugInName = info.GetString("PlugInName");
            FullyQualifiedTypeName = info.GetString("FullyQualifiedTypeName");
        }

        /// <summary>
        /// Gets and sets the name of plugin.
        /// </summary>
        public string PlugInName { get; set; }

        /// <summary>
        /// Gets and sets the fully qualified type name of plugin.
        /// </summary>
        public string FullyQualifiedTypeName { get; set; }

        /// <summary>
        /// Sets the <see cref="SerializationInfo"/> with information about the exception.
        /// </summary>
        /// <param name="info">The <see cref="SerializationInfo"/> that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The <see cref="StreamingContext"/> that contains contextual information about the source or destination.</param>
        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // The base call writes the message, inner exception and other base state that
            // base(info, context) in the protected constructor reads back. Skipping it would lose
            // them when the exception is restored.
            base.GetObjectData(info, context);
            // AddValue throws on a duplicate name, so these two names must stay distinct from each
            // other and from any the base classes add.
            info.AddValue("PlugInName", PlugInName);
            info.AddValue("FullyQualifiedTypeName", FullyQualifiedTypeName);

        }
    }
}
