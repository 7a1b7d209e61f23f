/*
 * Runs a chain of actions linked through Next and folds their outcomes into a SteppingResult. Each
 * action is type-tested for optional capabilities (executable, parent, iterable, conditional,
 * error handler, extra pre/post actions), and RunFrom recurses into pre-execute chains, child
 * chains and post-execute chains. Once an action fails or a stop is seen, the chain continues only
 * through error handlers that agree to run. The private _fatality and _stopLogged fields are
 * shared by every recursive call on one engine, so a fatal error makes each enclosing level break
 * out after its current action. ToGraph writes the same chain as an indented text tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Continua.Modules.Builds.Common;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Stepping.Actions;
using Continua.Stepping.Common;
using Action = Continua.Stepping.Common.Action;
using Message = Continua.Stepping.Common.Message;

namespace Continua.Stepping
{
    /// <summary>
    /// The stepping engine.
    /// </summary>
    public sealed class SteppingEngine<TContext> where TContext : ISteppingContext
    {
        /// <summary>
        /// Shared with every action run by this engine; it supplies the stop state,
        /// TreatStopFailureResultAsError and the HasWarnings flag that is consumed after each pass.
        /// </summary>
        private readonly TContext _context;
        private readonly ISteppingLog _buildLog;

        /// <summary>
        /// Set when a condition check, an execution or an iteration step throws; after the current
        /// action completes, it breaks the chain at this level and at every enclosing RunFrom.
        /// </summary>
        private bool _fatality;
        /// <summary>
        /// Makes the "A build stop was requested!" warning appear once per engine, even across
        /// nested RunFrom calls.
        /// </summary>
        private bool _stopLogged;
        private readonly ILogger _log;

        /// <summary>
        /// Constructor.
        /// </summary>
        public SteppingEngine(ISteppingLog buildLog, TContext context, ILogger log)
        {
            _context = context;
            _buildLog = buildLog;
            _log = log;
        }


        /// <summary>
        /// The recursive run method for steps.
        /// </summary>
        /// <param name="startAction">The step to begin at.</param>
        /// <returns>The stepping result</returns>
        /// <remarks>This could be a containing step or the master build.</remarks>
        public SteppingResult RunFrom(Action startAction)
        {
            // One id per RunFrom call, passed to every OnExecuting in this chain; nested chains
            // get their own id.
            Guid executionId = Guid.NewGuid();

            Action action = startAction;
            bool stop = false;
            // Starts true so the first action is not treated as following a failure.
            bool lastResult = true;

            bool breakRequested = false;
            bool breakIterationOnly = false;

            bool hasWarnings = false;

            while (action != null)
            {
                // Disabled actions are skipped before Initialise and before any build-log call,
                // and they leave lastResult and stop unchanged.
                if (!action.Enabled)
                {
                    _log.Debug("Stepping Engine", "Skipping disabled action '{0} ({1})'.", action.Name, action.GetType().Name);
                    action = action.Next;
                    continue;
                }

                string actionNameOrTypeName = action.SafeExpandedName();

                // Each capability is optional, so any of these may be null and every later use is
                // guarded.
                IExecutable<TContext> executable = action as IExecutable<TContext>;
                IParent parent = action as IParent;
                IHasAdditionalExecuteActions<TContext> hasAdditionalExecutionActions = action as IHasAdditionalExecuteActions<TContext>;
                IIterable<TContext> iterable = action as IIterable<TContext>;
                IErrorHandler handler = action as IErrorHandler;

                IConditional<TContext> conditional = action as IConditional<TContext>;


                // After a failure or stop the whole chain returns at the first non-handler. For
                // example, if A fails, B is a plain action and C is a handler, C never runs.
                if (!lastResult || stop)
                {
                    if (handler == null)
                    {
                        _log.Debug("Stepping Engine", "Not running action '{0} ({1}) as previous action failed, or was stopped, and it is not an error handler'.", actionNameOrTypeName, action.GetType().Name);
                        return new SteppingResult
                        {
                            Success = lastResult,
                            Stopped = stop,
                            BreakRequested = breakRequested,
                            BreakIterationOnly = breakIterationOnly,
                            HasWarnings = hasWarnings
                        };
                    }
                }

                // Called before the handler's DoExecute check, so a handler that then declines to
                // run has still been initialised.
                action.Initialise();

                if (handler != null)
                {
                    // A declining handler is skipped without OnActionBegin, so it leaves no entry
                    // in the build log.
                    if (!handler.DoExecute(lastResult, stop, _context.TreatStopFailureResultAsError))
                    {
                        var stopWasRequested = stop ? "has been" : "has not been";
                        _log.Debug("Stepping Engine", $"Don't need to run error handler action '{actionNameOrTypeName} ({action.GetType().Name})' when result is '{lastResult}' and a stop {stopWasRequested} requested.");
                        action = action.Next;
                        continue;
                    }
                }

                _log.Debug("Stepping Engine", "Running action '{0} ({1})'.", actionNameOrTypeName, action.GetType().Name);

                if (hasAdditionalExecutionActions != null)
                {
                    // A pre-execute chain runs as a separate RunFrom before the main action;
                    // failure or a stop there returns at once and the main action never runs.
                    Action preExecuteAction = hasAdditionalExecutionActions.GetFirstAdditionalAction(_context, ActionExecutionTiming.BeforeMainAction);
                    if (preExecuteAction != null)
                    {
                        _log.Debug("Stepping Engine", "Running pre-execute action '{0} ({1})'.", preExecuteAction.Name, preExecuteAction.GetType().Name);

                        for (Action pre = preExecuteAction; pre != null; pre = pre.Next)
                        {
                            // Pre actions without an id get one, and each is tied to the main
                            // action's ParentExecutionID because the main action has no execution
                            // of its own yet.
                            if (pre.Id == Guid.Empty)
                            {
                                pre.Id = Guid.NewGuid();
                            }

                            pre.SetParentExecutionId(action.ParentExecutionID);
                        }


                        var preResult = RunFrom(preExecuteAction);
                        var preSuccess = preResult.Success;
                        // Replaces stop outright with the pre chain's Stopped value.
                        stop = preResult.Stopped;

                        // Warnings from the pre chain count only when the main action does not
                        // ignore warnings.
                        if (preResult.HasWarnings && !action.IgnoreWarnings)
                        {
                            hasWarnings = preResult.HasWarnings;
                        }

                        if (!preSuccess || stop)
                        {
                            return new SteppingResult
                            {
                                Success = preSuccess,
                                Stopped = stop,
                                BreakRequested = breakRequested,
                                BreakIterationOnly = breakIterationOnly,
                                HasWarnings = hasWarnings
                            };
                        }
                    }
                }

                // Step subscribers are notified before the build log records the action's
                // beginning.
                OnStep(action);

                var logAction = new LogAction(action);

                _buildLog.OnActionBegin(logAction);

                // Start messages are logged once per action, not once per iteration.
                iterable?.LogStartMessages(_context);

                bool moveNext = true;
                bool firstIteration = true;
                // One pass per iteration; a non-iterable action leaves this loop after its single
                // pass at the exit test below.
                while (moveNext)
                {
                    // Kept so a handler that recovers from a failure can have its Handled flag
                    // applied after it runs.
                    bool previousResult = lastResult;
                    if ((!previousResult || stop) && handler == null)
                    {
                        _buildLog.OnActionComplete(logAction);
                        _log.Debug("Stepping Engine", "Not running action '{0} ({1}) as previous action failed, or was stopped, and it is not an error handler'.", actionNameOrTypeName, action.GetType().Name);
                        return new SteppingResult
                        {
                            Success = previousResult,
                            Stopped = stop,
                            BreakRequested = breakRequested,
                            BreakIterationOnly = breakIterationOnly,
                            HasWarnings = hasWarnings
                        };
                    }

                    // The handler is asked again on each pass; declining leaves only this loop, so
                    // OnActionComplete below still runs.
                    if (handler != null)
                    {
                        if (!handler.DoExecute(previousResult, stop, _context.TreatStopFailureResultAsError))
                        {
                            var stopWasRequested = stop ? "has been" : "has not been";
                            _log.Debug("Stepping Engine", $"Don't need to run error handler action '{actionNameOrTypeName} ({action.GetType().Name})' when result is '{lastResult}' and a stop {stopWasRequested} requested.");
                            break;
                        }
                    }

                    string iterationDisplayValue = null;
                    iterationDisplayValue = iterable?.GetIterationText(_context);
                    // Opens the execution record for this pass, tagged with this chain's id and
                    // the iteration text (null for non-iterable actions).
                    var execution = action.OnExecuting(executionId, iterationDisplayValue);

                    _buildLog.OnExecutionBegin(logAction, execution);

                    var actionResult = SteppingActionResult.Unknown;

                    try
                    {
                        // A null conditional always proceeds; a SteppingException here counts as a
                        // fatal failure and the action body is not executed.
                        moveNext = conditional == null || conditional.CanContinue(_context);
                    }
                    catch (SteppingException e)
                    {
                        moveNext = false;
                        _buildLog.OnMessage(new Message(MessageStatusType.Error, "Action has failed due to an error."));
                        _buildLog.OnMessage(new Message(MessageStatusType.Error, e.Message));
                        lastResult = false;
                        _fatality = true;
                    }

                    if (moveNext)
                    {
                        // firstIteration becomes false once any pass has executed; while it stays
                        // true the pass is reported as Skipped.
                        firstIteration = false;
                        try
                        {
                            // An action that is not executable counts as a success.
                            lastResult = (executable == null) || executable.Execute(_context);
                            
                            // A successful ExitLoopAction requests a break, and its Continue flag
                            // limits the break to the current iteration. If it returns false this
                            // is not a failure: lastResult is reset to true and the pass is
                            // reported as Skipped.
                            if (executable is ExitLoopAction exitLoopAction)
                            {
                                breakRequested = lastResult;
                                breakIterationOnly = exitLoopAction.Continue;

                                if (!breakRequested)
                                {
                                    firstIteration = true;
                                    lastResult = true;
                                }

                            }
                        }
                        catch (Exception exception) when (exception is SteppingException || exception is ValidationException)
                        {
                            _buildLog.OnMessage(new Message(MessageStatusType.Error, "Action has failed due to an error."));
                            _buildLog.OnMessage(new Message(MessageStatusType.Error, exception.Message));
                            lastResult = false;
                            _fatality = true;
                        }
                        catch (Exception exception)
                        {
                            _buildLog.OnMessage(new Message(MessageStatusType.Error, "The action that was executing threw an exception that was not handled."));
                            _buildLog.OnMessage(new Message(MessageStatusType.Error, exception.ToString()));
                            lastResult = false;
                            _fatality = true;
                        }

                        // Children run only after the action itself succeeded, and only if the
                        // parent does not control its children's execution itself.
                        if (lastResult && parent != null && !parent.ControlsExecution)
                        {
                            var stopRequestOverrider = parent as IStopRequestOverrider;

                            // During the child run the overrider holds the stop flag and the
                            // context marks the request as overridden. Afterwards stop is read
                            // back from the overrider and the override is cleared.
                            if (stopRequestOverrider != null)
                            {
                                stopRequestOverrider.StopRequested = stop;
                                _context.OverrideStopRequest = true;
                            }

                            IDictionary<string, string> childEnvironmentVariables;

                            // Children get environment variables either built by a child-process
                            // controller or passed down from this action's parent.
                            if (parent is IChildProcessController<TContext> childController)
                            {
                                childEnvironmentVariables = childController.GetChildProcessEnvironmentVariables(_context);
                            }
                            else
                            {
                                childEnvironmentVariables = action.GetEnvironmentVariablesFromParent();
                            }

                            _buildLog.OnFirstChildActionBegin(logAction);

                            // Every child is linked to this action's type stack, to its latest
                            // execution id and to the environment variables before the child chain
                            // starts.
                            for (Action child = parent.FirstChild; child != null; child = child.Next)
                            {
                                child.SetParentTypeStack(action);
                                child.SetParentExecutionId(action.LatestExecution.Id);
                                child.SetEnvironmentVariablesFromParent(childEnvironmentVariables);
                            }

                            var childResult = RunFrom(parent.FirstChild);
                            // The child chain's success replaces this action's own result.
                            lastResult = childResult.Success;

                            if (stopRequestOverrider != null)
                            {
                                stop = stopRequestOverrider.StopRequested;
                                _context.OverrideStopRequest = false;
                            }

                            // A stop or a break inside the children rises to this level; a child's
                            // iteration-only flag is added to the break but never clears one.
                            if (childResult.Stopped)
                            {
                                stop = true;
                            }

                            if (childResult.BreakRequested)
                            {
                                breakRequested = true;
                                if (childResult.BreakIterationOnly)
                                {
                                    breakIterationOnly = true;
                                }
                            }
                        }
                    }

                    // Skipped only when no pass of this action has executed, for example when the
                    // condition is false on the first pass.
                    actionResult = firstIteration == false ? (lastResult ? SteppingActionResult.Success : SteppingActionResult.Failure) : SteppingActionResult.Skipped;

                    // The context is polled after every pass, so an external Stop takes effect
                    // between iterations.
                    if (_context.StopRequested)
                    {
                        stop = true;
                    }

                    if (stop && !_stopLogged)
                    {
                        _buildLog.OnMessage(new Message(MessageStatusType.Warning, "A build stop was requested!"), processImmediately: true);
                        _stopLogged = true;
                    }

                    try
                    {
                        // After a fatal error the iterator is not advanced. A full break stops
                        // iterating and is consumed here, so it does not rise past this loop; an
                        // iteration-only break lets MoveNext go on.
                        if (iterable != null && !_fatality)
                        {
                            if (breakRequested && !breakIterationOnly)
                            {
                                moveNext = false;
                                breakRequested = false;
                            }
                            else
                            {
                                moveNext = iterable.MoveNext(_context);
                            }
                        }
                    }
                    catch (SteppingException e)
                    {
                        _buildLog.OnMessage(new Message(MessageStatusType.Error, "Failed to iterate action due to an error."));
                        _buildLog.OnMessage(new Message(MessageStatusType.Error, $"{e.Message}"));
                        lastResult = false;
                        _fatality = true;
                    }

                    // The context flag is reset after each pass. Unless warnings are ignored, they
                    // mark the chain result and turn a Success pass into Warning.
                    if (_context.HasWarnings)
                    {
                        _context.HasWarnings = false;

                        if (!action.IgnoreWarnings)
                        {
                            hasWarnings = true;

                            if (actionResult == SteppingActionResult.Success)
                            {
                                actionResult = SteppingActionResult.Warning;
                            }
                        }
                    }

                    action.OnExecuted(execution, actionResult, message => _buildLog.OnMessage(message));
                    _buildLog.OnExecutionComplete(logAction, execution);

                    // A handler that ran after a failure and then succeeded reports Handled as the
                    // result, so it can leave the chain failing.
                    if (handler != null && !previousResult && lastResult)
                    {
                        lastResult = handler.Handled;
                    }
                    
                    // && binds tighter than ||: the loop ends for non-iterable actions, on
                    // failure, on a stop, or on a full break.
                    if (iterable == null || !lastResult || stop || breakRequested && !breakIterationOnly)
                    {
                        break;
                    }

                    // An iteration-only break applies only to the pass that raised it, so it is
                    // cleared before the next pass.
                    breakIterationOnly = false;
                    breakRequested = false;
                }

                _buildLog.OnActionComplete(logAction);

                // A fatal error or a break ends the chain here without running post-execute
                // actions, and the break flags are returned to the caller.
                if (_fatality || breakRequested)
                {
                    break;
                }

                // The post chain is a fresh RunFrom whose lastResult starts true, so it runs even
                // when the main action returned false without throwing.
                if (hasAdditionalExecutionActions != null)
                {
                    Action postExecuteAction = hasAdditionalExecutionActions.GetFirstAdditionalAction(_context, ActionExecutionTiming.After);
                    if (postExecuteAction != null)
                    {
                        _log.Debug("Stepping Engine", "Running post-execute action '{0} ({1})'.", postExecuteAction.Name, postExecuteAction.GetType().Name);
                        
                        for (Action post = postExecuteAction; post != null; post = post.Next)
                        {
                            if (post.Id == Guid.Empty)
                            {
                                post.Id = Guid.NewGuid();
                            }
                            post.SetParentExecutionId(action.ParentExecutionID);
                        }

                        var postResult = RunFrom(postExecuteAction);
                        var postSuccess = postResult.Success;
                        stop = postResult.Stopped;

                        if (postResult.HasWarnings && !action.IgnoreWarnings)
                        {
                            hasWarnings = postResult.HasWarnings;
                        }

                        if (!postSuccess || stop)
                        {
                            return new SteppingResult
                            {
                                Success = postSuccess,
                                Stopped = stop,
                                BreakRequested = breakRequested,
                                BreakIterationOnly = breakIterationOnly,
                                HasWarnings = hasWarnings
                            };
                        }
                    }
                }

                action = action.Next;
            }

            // Reached when Next runs out; Success is the result of the last action that ran, or
            // true if none ran.
            return new SteppingResult
            {
                Success = lastResult,
                Stopped = stop,
                BreakRequested = breakRequested,
                BreakIterationOnly = breakIterationOnly,
                HasWarnings = hasWarnings
            };
        }

        /// <summary>
        /// Writes the chain into a string for display; nothing is executed.
        /// </summary>
        public string ToGraph(Action action)
        {
            var builder = new StringBuilder();
            var writer = new StringWriter(builder);
            ToGraph(action, writer);
            return builder.ToString();
        }

        /// <summary>
        /// Each action becomes one line under the given tab indent, and the children of each parent
        /// are written one tab deeper by recursion.
        /// </summary>
        private void ToGraph(Action action, TextWriter writer, int indent = 0)
        {
            string padding = new string('\t', indent);

            for (; action != null; action = action.Next)
            {
                writer.WriteLine(padding + " |_ " + action.GetType().Name + " - " + action.SafeExpandedName());

                IParent parent = action as IParent;
                if (parent != null)
                {
                    ToGraph(parent.FirstChild, writer, indent + 1);
                }
            }
        }

        /// <summary>
        /// Fired when the stepping engine is going to execute another step.
        /// </summary>
        public event EventHandler<StepEventArgs> Step;

        /// <summary>
        /// The null-conditional call makes a step with no subscribers a no-op.
        /// </summary>
        private void OnStep(Action action)
        {
            Step?.Invoke(this, new StepEventArgs(action));
        }
    }
}
