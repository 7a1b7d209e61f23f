/*
 * Turns one parsed MessageType into a flat result: a display Message, any metrics, and the
 * variable, lock, version, status, pin, tag, comment and unit test requests the message carries.
 * The constructor creates empty collections first, then calls InterpretParameters. That method
 * switches on the message's runtime type and copies its fields into the matching properties.
 * Properties a message kind does not touch keep their defaults, so consumers read only those that
 * fit the message kind.
 */
using Continua.Shared.Metrics;
using System;
using System.Collections.Generic;

namespace Continua.Stepping.Common.MessageParser
{
    public class ParseResult
    {
        /// <summary>
        /// Text is stored as given; for a null messageType the collections stay empty and Message
        /// stays null.
        /// </summary>
        public ParseResult(string text, MessageType messageType)
        {
            Text = text;
            // The collections are created before interpretation, so they are never null, even for
            // a null message, and the switch below can add to them.
            Metrics = new Metric[] { };

            BuildVariables = new Dictionary<string, BuildVariableValueInfo>();
            ServerVariables = new Dictionary<string, ServerVariableValueInfo>();
            VariablesToLoad = new Dictionary<string, LoadVariableValueInfo>();
            VariableLocksToRelease = new HashSet<string>();
            VariableLocksToAcquire = new Dictionary<string, AcquireVariableLockInfo>();
            if (messageType != null)
            {
                InterpretParameters(messageType);
            }
        }
        private void InterpretParameters(MessageType messageType)
        {
            // Metrics is exposed as IEnumerable but backed by this list, so the metric case can
            // still add to it after the assignment.
            List<Metric> mutableMetrics = new List<Metric>();
            Metrics = mutableMetrics;

            // The cases that build a Message stamp it with this time; the default case and the
            // fallback after the switch leave TimeStamp unset.
            DateTime? messageTime = messageType.TimeStamp;
            Verbose = messageType.Verbose;
            // UnitTestType starts at None so that only an import message reports a parser type,
            // which may then be Unsupported.
            UnitTestType = UnitTestParserType.None;
            // Only build action messages carry FailBuildOnError; for any other message it stays
            // false.
            if (messageType is BuildActionMessageType buildActionMessage)
            {
                FailBuildOnError = buildActionMessage.FailBuildOnError;
            }

            // Cases are tested top to bottom and the first matching type wins, so a case for a
            // subclass must stay above any case for its base type.
            switch (messageType)
            {
                // Begin and end group messages become MessageGroup values carrying the group name,
                // which may be null.
                case StartGroupMessageType grpMessage:
                    {
                        Message = new MessageGroup(
                            MessageGroupType.Begin, 
                            messageType.StatusType, 
                            grpMessage.GroupName)
                        {
                            TimeStamp = messageTime
                        };

                        break;
                    }
                case EndGroupMessageType endMessage:
                    {
                        Message = new MessageGroup(
                            MessageGroupType.End, 
                            messageType.StatusType, 
                            endMessage.GroupName)
                        {
                            TimeStamp = messageTime
                        };

                        break;
                    }
                case MetricMessageType metricMessage:
                    {
                        // A metric message shows an empty text line and adds exactly one Metric to
                        // Metrics.
                        Message = new Message(metricMessage.StatusType, string.Empty, true)
                        {
                            TimeStamp = messageTime
                        };
                        mutableMetrics.Add(
                            new Metric(
                            metricMessage.Category, 
                            metricMessage.Name, 
                            metricMessage.Value, 
                            metricMessage.Type));
                        break;
                    }
                case SimpleMessageType simpleMessage:
                    {
                        // The only case whose Message text is the message's own value rather than
                        // empty or raw text.
                        Message = new Message(simpleMessage.StatusType, simpleMessage.Value, true)
                        {
                            TimeStamp = messageTime
                        };
                        break;
                    }
                case SetBuildVariableMessageType setBuildMessage:
                    {
                        // A name already present ends the case before Message is set, so the
                        // fallback after the switch supplies a raw-text message. The server
                        // variable, load and lock cases follow the same pattern.
                        if (BuildVariables.ContainsKey(setBuildMessage.Name))
                        {
                            break;
                        }
                        // The entry copies each setting from the message, so a setting added to
                        // the message type must also be copied here to reach consumers.
                        BuildVariables.Add(setBuildMessage.Name, new BuildVariableValueInfo()
                        {
                            Value = setBuildMessage.Value,
                            SkipIfNotDefined = setBuildMessage.SkipIfNotDefined,
                            RegExPattern = setBuildMessage.RegExPattern,
                            RegExIgnoreCase = setBuildMessage.RegExIgnoreCase,
                            RegExFirstMatchOnly = setBuildMessage.RegExFirstMatchOnly,
                            AppendOrIncrement = setBuildMessage.AppendOrIncrement,
                            ExpandExpressions = setBuildMessage.ExpandExpressions
                        });

                        Message = new Message(setBuildMessage.StatusType, string.Empty, true)
                        {
                            TimeStamp = messageTime
                        };
                        break;
                    }
                case SetServerVariableMessageType setAgentMessage:
                    {
                        if (ServerVariables.ContainsKey(setAgentMessage.Name))
                        {
                            break;
                        }
                        // Server variable entries add the update and lock flags to the common
                        // value settings.
                        ServerVariables.Add(setAgentMessage.Name, new ServerVariableValueInfo()
                        {
                            Value = setAgentMessage.Value,
                            AppendOrIncrement = setAgentMessage.AppendOrIncrement,
                            ExpandExpressions = setAgentMessage.ExpandExpressions,
                            RegExPattern = setAgentMessage.RegExPattern,
                            RegExIgnoreCase = setAgentMessage.RegExIgnoreCase,
                            RegExFirstMatchOnly = setAgentMessage.RegExFirstMatchOnly,
                            SkipIfNotDefined = setAgentMessage.SkipIfNotDefined,
                            UpdateBuildVariable = setAgentMessage.UpdateBuildVariable,
                            UpdateAgentVariable = setAgentMessage.UpdateAgentVariable,
                            KeepBuildWriteLock = setAgentMessage.KeepBuildWriteLock,
                            ReleaseLockOnStageEnd = setAgentMessage.ReleaseLockOnStageEnd
                        });
                        Message = new Message(setAgentMessage.StatusType, string.Empty, true)
                        {
                            TimeStamp = messageTime
                        };
                        break;
                    }
                case LoadVariableMessageType loadVariableMessage:
                    {
                        if (VariablesToLoad.ContainsKey(loadVariableMessage.Name))
                        {
                            break;
                        }
                        // The variable name is the dictionary key; the entry holds only the flags.
                        VariablesToLoad.Add(loadVariableMessage.Name, new LoadVariableValueInfo() { 
                              ExpandExpressions = loadVariableMessage.ExpandExpressions
                            , SkipAgentVariable = loadVariableMessage.SkipAgentVariable
                            , SkipIfNotDefined = loadVariableMessage.SkipIfNotDefined
                            , AcquireBuildWriteLock = loadVariableMessage.AcquireBuildWriteLock
                            , ReleaseLockOnStageEnd = loadVariableMessage.ReleaseLockOnStageEnd
                        });

                        Message = new Message(loadVariableMessage.StatusType, string.Empty, true) { TimeStamp = messageTime };
                        break;
                    }
                case AcquireVariableLockMessageType acquireLockMessage:
                    {
                        if (VariableLocksToAcquire.ContainsKey(acquireLockMessage.Name))
                        {
                            break;
                        }
                        // Acquire requests are keyed by lock name with their release flag, while
                        // release requests are kept as a plain set of names.
                        VariableLocksToAcquire.Add(acquireLockMessage.Name, new AcquireVariableLockInfo
                        { ReleaseLockOnStageEnd = acquireLockMessage.ReleaseLockOnStageEnd });

                        Message = new Message(acquireLockMessage.StatusType, string.Empty, true) { TimeStamp = messageTime };
                        break;
                    }
                case ReleaseVariableLockMessageType releaseLockMessage:
                    {
                        if (VariableLocksToRelease.Contains(releaseLockMessage.Name))
                        {
                            break;
                        }
                        VariableLocksToRelease.Add(releaseLockMessage.Name);

                        Message = new Message(releaseLockMessage.StatusType, string.Empty, true) { TimeStamp = messageTime };
                        break;
                    }
                // The cases from here on set no Message, so each one ends up with the raw-text
                // message created after the switch.
                case SetBuildVersionMessageType versionMessage:
                    {
                        BuildVersionString = versionMessage.Value;
                        break;
                    }
                case SetBuildStatusMessageType statusMessage:
                    {
                        BuildStatus = statusMessage.Value;
                        break;
                    }
                // PinBuild is nullable: true means pin, false means unpin, and null means the
                // message did not touch pinning.
                case PinBuildMessageType pinMessage:
                    {
                        // Comment and Append share properties with the add-comment case, which
                        // leaves PinBuild null, so PinBuild tells the two apart.
                        PinBuild = true;
                        Comment = pinMessage.Comment;
                        Append = pinMessage.AppendComment;
                        break;
                    }
                case UnpinBuildMessageType _:
                    {
                        PinBuild = false;
                        break;
                    }
                // Tag and remove-tag share Tag and use Remove to say which one applies;
                // ReplaceExisting is also set by the add-comment case.
                case TagBuildMessageType tagMessage:
                    {
                        Tag = tagMessage.Tag;
                        ReplaceExisting = tagMessage.ReplaceExisting;
                        Remove = false;
                        break;
                    }
                // RemoveAllTags is set only here; a tag message leaves it false.
                case RemoveBuildTagMessageType removeTagMessage:
                    {
                        Tag = removeTagMessage.Tag;
                        RemoveAllTags = removeTagMessage.RemoveAll;
                        Remove = true;
                        break;
                    }
                case AddBuildCommentMessageType commentMessage:
                    {
                        Comment = commentMessage.Comment;
                        ReplaceExisting = commentMessage.ReplaceExisting;
                        break;
                    }
                case ImportUnitTestResultsMessageType importTestMessage:
                    {
                        // FilePatterns stays null when the message gave none.
                        UnitTestType = importTestMessage.Type;
                        UnitTestFilePatterns = importTestMessage.FilePatterns;
                        FailIfTestErrors = importTestMessage.FailIfTestErrors;
                        FailIfTestFails = importTestMessage.FailIfTestFails;
                        Quiet = importTestMessage.Quiet;
                        break;
                    }
                // Unmatched types, including a plain BuildActionMessageType, get a message
                // carrying the raw text and no time stamp.
                default:
                    {
                        Message = new Message(messageType.StatusType, messageType.Raw, true);
                        break;
                    }
            }

            // Catches cases that broke early or never set Message, so Message is non-null whenever
            // a message type was given.
            if (Message == null)
                Message = new Message(messageType.StatusType, messageType.Raw, true);

        }

        public string Text { get; private set; }
        public Message Message { get; private set; }
        /// <summary>
        /// An empty array for a null message type; otherwise a list holding at most one metric.
        /// </summary>
        public IEnumerable<Metric> Metrics { get; private set; }
        public Dictionary<string, BuildVariableValueInfo> BuildVariables { get; }
        public Dictionary<string, ServerVariableValueInfo> ServerVariables { get; }
        public Dictionary<string, LoadVariableValueInfo> VariablesToLoad { get; }
        public Dictionary<string, AcquireVariableLockInfo> VariableLocksToAcquire { get; }
        public HashSet<string> VariableLocksToRelease { get; }
        public string BuildVersionString { get; private set; }
        public string BuildStatus { get; private set; }
        /// <summary>
        /// Null unless the message was a pin or unpin request.
        /// </summary>
        public bool? PinBuild { get; private set; }
        public string Comment { get; private set; }
        public bool Append { get; private set; }
        public bool ReplaceExisting { get; private set; }
        public bool RemoveAllTags { get; private set; }
        public bool Remove { get; private set; }
        public string Tag { get; private set; }
        public bool Verbose { get; private set; }
        public bool FailBuildOnError { get; private set; }
        public string UnitTestFilePatterns { get; private set; }
        public UnitTestParserType UnitTestType { get; private set; }
        /// <summary>
        /// These have public setters; both stay false for any message other than an import request.
        /// </summary>
        public bool FailIfTestErrors { get; set; }
        public bool FailIfTestFails { get; set; }
        public bool Quiet { get; private set; }
    }
}
