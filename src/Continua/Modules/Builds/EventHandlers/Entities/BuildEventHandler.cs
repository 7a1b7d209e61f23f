/*
 * Defines a configurable build event handler whose behaviour comes from a serialized plug-in held
 * in BuildEventHandlerData. The HandlesEvent, HandlesResult and WaitForResult checks and Execute
 * all delegate to that plug-in, and they answer false or Failure when none is set. Execute turns a
 * plug-in exception into an error message and an Error result, then lets the plug-in decide
 * whether that fails the build. Validate runs the plug-in's own checks, then expands both sides of
 * every condition through a design-time query expansion engine and gathers all failures into one
 * ValidationException. Copy makes a handler for another configuration version that remembers its
 * clone source.
 */
using Continua.API.PlugIns;
using Continua.Core.Entities;
using Continua.Modules.Builds.API.EventHandlers;
using Continua.Modules.Builds.API.EventHandlers.Arguments;
using Continua.Modules.Builds.API.EventHandlers.Context;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Repositories;
using Continua.Modules.Builds.EventHandlers.PlugIns;
using Continua.Querying;
using Continua.Shared.Exceptions;
using Continua.Shared.Expressions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text;
using ValidationException = Continua.Shared.Exceptions.ValidationException;

namespace Continua.Modules.Builds.EventHandlers.Entities
{
    public class BuildEventHandler : Entity<BuildEventHandler>, IBuildEventHandler
    {
        /// <summary>
        /// A new handler starts disabled, first in run order, with empty plug-in data and no
        /// conditions.
        /// </summary>
        public BuildEventHandler()
        {
            Enabled = false;
            RunOrder = 1;
            Data = new BuildEventHandlerData();
            BuildEventConditions = new List<Expression>();
        }

        public BuildEventHandler(string name, BuildEventHandlerPlugIn plugIn) : this()
        {
            PlugIn = plugIn;
            Name = name;
        }

        public BuildEventHandler(ConfigurationVersion configurationVersion, string name, BuildEventHandlerPlugIn plugIn) : this(name, plugIn)
        {
            ConfigurationVersion = configurationVersion;
        }

        /// <summary>
        /// Copy sets this to the copied handler's Id, or keeps that handler's CloneId when it has
        /// one, so a copy of a copy still points back at the first handler.
        /// </summary>
        public virtual Guid CloneId { get; set; }

        /// <summary>
        /// The pattern accepts a single word character, or a word character followed by word
        /// characters, spaces and {-}.():, ending in anything but a space; 'Deploy (prod)' passes,
        /// while 'Deploy ' and '-Deploy' fail.
        /// </summary>
        [Required]
        [StringLength(128)]
        [RegularExpression(@"^(?:\w|\w[\w \{\-\}\.\(\)\:]*[\w\{\-\}\.\(\)\:]+)$", ErrorMessage = " must start with a letter, number or underscore and can only contain alphanumeric characters with spaces and the following special characters: {{}}-_():.")]
        public virtual string Name { get; set; }

        [StringLength(1024)]
        public virtual string Description { get; set; }

        public virtual bool Enabled { get; set; }

        [Range(0, int.MaxValue)]
        public virtual int RunOrder { get; set; }

        [Required]
        public virtual ConfigurationVersion ConfigurationVersion { get; protected set; }

        [Required]
        public virtual BuildEventHandlerData Data { get; set; }

        [StringLength(1024)]
        public virtual string BuildEventDescription { get; set; }

        [StringLength(1024)]
        public virtual string BuildStatusDescription { get; set; }

        public virtual IList<Expression> BuildEventConditions { get; set; }

        /// <summary>
        /// The plug-in is kept on Data, so setting it here also serializes it there.
        /// </summary>
        public virtual BuildEventHandlerPlugIn PlugIn
        {
            get
            {
                return Data.PlugIn;
            }
            set
            {
                Data.PlugIn = value;
            }
        }

        public override string ToString()
        {
            return "Build Event Handler: " + Name;
        }

        /// <summary>
        /// Copies this BuildEventHandler to a new object.
        /// </summary>
        /// <returns>The new object.</returns>
        public virtual BuildEventHandler Copy(ConfigurationVersion configurationVersion)
        {
            //A Deep copy is required for the PlugIn, because if any messages are inspected after
            //running the build event an exception can occur because a collection was modified while 
            //it is being iterated.
            BuildEventHandlerPlugIn plugIn = PlugInManager<BuildEventHandlerPlugIn>.DeepClone(PlugIn);

            BuildEventHandler buildEventHandler = new BuildEventHandler(configurationVersion, Name, plugIn);
            // Example: copying handler A when its CloneId is empty gives CloneId A; copying that
            // copy again still gives A.
            buildEventHandler.CloneId = (CloneId == Guid.Empty ? Id : CloneId);
            buildEventHandler.Enabled = Enabled;
            buildEventHandler.Archived = Archived;
            buildEventHandler.RunOrder = RunOrder;

            // The conditions go into the copy's own new list, so adding or removing conditions
            // later does not change the source handler's list.
            foreach (var buildEventCondition in BuildEventConditions)
            {
                buildEventHandler.BuildEventConditions.Add(buildEventCondition);
            }

            return buildEventHandler;
        }

        public virtual bool HandlesEvent(IBuildEventType buildEventType, IBuildEventArgs buildEventArgs)
        {
            // With no plug-in the handler never claims the event; HandlesResult and WaitForResult
            // follow the same null rule.
            return PlugIn != null && PlugIn.HandlesEvent(buildEventType, buildEventArgs);
        }

        public virtual bool HandlesResult(IBuildEventType buildEventType, IBuildEventArgs buildEventArgs)
        {
            return PlugIn != null && PlugIn.HandlesResult(buildEventType, buildEventArgs);
        }

        public virtual bool WaitForResult(IBuildEventType buildEventType, IBuildEventArgs buildEventArgs, Result currentStatus)
        {
            return PlugIn != null && PlugIn.CheckWaitForResult(buildEventType, buildEventArgs, currentStatus);
        }

        public virtual Result Execute(IBuildEventHandlerExecutionContext context, IBuildEventType buildEventType, IBuildEventArgs buildEventArgs)
        {
            // Failure covers the case with no plug-in; a successful plug-in call returns its own
            // result before the final check below.
            Result result = Continua.Modules.Builds.Enums.Result.Failure;

            if (PlugIn != null)
            {
                try
                {
                    result = PlugIn.Execute(context, buildEventType, buildEventArgs);
                    // A normal return skips CheckFailBuildOnError, so the plug-in's own result,
                    // including Failure, passes straight through.
                    return result;
                }
                catch (Exception e)
                {
                    // ContinuaException messages are used as they are; any other exception is
                    // expanded through ToDetailedString.
                    string message = (e is ContinuaException ? e.Message : e.ToDetailedString());
                    // The plug-in decides whether the error also goes into the build log, and not
                    // only into the debug log.
                    bool logBuildMessages = PlugIn.CheckLogBuildMessages(buildEventType, buildEventArgs);

                    // Validation failures get a 'cannot run' wording; every other exception gets
                    // 'an error occurred'.
                    if (e is ValidationException)
                    {
                        message = String.Format("Cannot run handler '{0}' for build event '{1}'. Message: {2}", Name, buildEventType, message);
                        Log.Write.Debug("Build Event Handler", "Error: {0}", message);

                        //Log the error message to the build log
                        if (logBuildMessages)
                        {
                            context.SendLogMessage(new Message(MessageStatusType.Error, message, true));
                        }
                    }
                    else
                    {
                        message = String.Format("An error occurred while running handler '{0}' for build event '{1}'. Message: {2}", Name, buildEventType, message);
                        Log.Write.Debug("Build Event Handler", "Error: {0}", message);

                        //Log the error message to the build log
                        if (logBuildMessages)
                        {
                            context.SendLogMessage(new Message(MessageStatusType.Error, message, true));
                        }
                    }
                    // After any exception the plug-in is given Error, and CheckFailBuildOnError
                    // below turns it into Failure or Success.
                    result = Continua.Modules.Builds.Enums.Result.Error;
                }
            }

            // Runs only after a thrown exception, or with no plug-in, where the result is Failure.
            if (PlugIn == null || PlugIn.CheckFailBuildOnError(buildEventType, buildEventArgs, result))
            {
                return Continua.Modules.Builds.Enums.Result.Failure;
            }

            return Continua.Modules.Builds.Enums.Result.Success;
        }

        public virtual void Validate(IBuildEventHandlerExecutionContext context)
        {
            // Plug-in validation runs first, and an exception from it propagates before any
            // condition is checked.
            if (PlugIn != null)
            {
                PlugIn.Validate(context);
            }

            //Check the conditions to ensure they can be expanded.
            var errors = new List<string>();

            // Falls back to Guid.Empty when the handler has no configuration version or that
            // version has no configuration.
            Guid configurationId = (ConfigurationVersion?.Configuration?.Id).GetValueOrDefault(Guid.Empty);

            QueryExpansionEngine expansionEngine = null;

            // If the engine cannot be created, that error is recorded and no condition is checked,
            // so only one error results.
            try
            {
                expansionEngine = context.BuildManager.GetDesignTimeQueryExpansionEngine(configurationId);
            }
            catch (Exception e)
            {
                errors.Add(String.Format("An error occurred while expanding conditions: {0}", e.Message));
            }

            StringBuilder stringBuilder = new StringBuilder();

            if (expansionEngine != null)
            {
                foreach (var buildEventCondition in BuildEventConditions)
                {
                    // Null entries in the condition list are skipped.
                    if (buildEventCondition != null)
                    {
                        string leftSideExpression = buildEventCondition.Left;
                        string rightSideExpression = buildEventCondition.Right;

                        //Expand the left side expression
                        try
                        {
                            // Each side is tried separately, so one condition can add two errors,
                            // and every condition is checked before anything is thrown.
                            expansionEngine.Expand(leftSideExpression, true);
                        }
                        catch (Exception e)
                        {
                            errors.Add(String.Format("Could not expand left side '{0}' of condition '{1}'. {2}", leftSideExpression, buildEventCondition, e.Message));
                        }

                        //Expand the right side expression
                        try
                        {
                            expansionEngine.Expand(rightSideExpression, true);
                        }
                        catch (Exception e)
                        {
                            errors.Add(String.Format("Could not expand right side '{0}' of condition '{1}'. {2}", rightSideExpression,buildEventCondition, e.Message));
                        }
                    }
                }
            }

            if (errors.Count > 0)
            {
                // Errors are joined into an HTML list; for example, two failures give
                // '...conditions: <ul><li>first</li><li>second</li></ul>'.
                stringBuilder.Append("There is an error in one or more build event handler conditions: <ul>");

                foreach (var err in errors)
                {
                    stringBuilder.AppendFormat("<li>{0}</li>", err);
                }

                stringBuilder.Append("</ul>");
            }

            // The builder only holds text when there are errors, so a handler with valid
            // conditions returns without throwing.
            if (stringBuilder.Length > 0)
            {
                throw new ValidationException(stringBuilder.ToString());
            }
        }

        public virtual bool UsesRepository(Continua.Modules.Builds.Repositories.Repository repository)
        {
            // Only a tag-repository plug-in can use a repository, and only the one whose id
            // matches.
            var tagPlugIn = PlugIn as TagRepositoryBuildEventHandlerPlugIn;
            return tagPlugIn != null && tagPlugIn.RepositoryId == repository.Id;
        }
    }
}
