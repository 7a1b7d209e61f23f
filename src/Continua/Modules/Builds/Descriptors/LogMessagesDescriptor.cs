/*
 * Wraps a build's log messages as a typed collection for the query model. LogMessageDetails
 * flattens each DTO into a case-insensitive property dictionary, turning null strings into empty
 * ones, the type into its enum name and the timestamp into local time. The collection builds one
 * such object per message, ordered by Id. LogMessagesDescriptor places two functions, ToText and
 * ToLines, ahead of the base collection members; both read the items back through
 * GetParentValueAsCollection and work only on those dictionary entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Descriptors;
using Continua.Shared.Exceptions;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Descriptors
{
	public class LogMessageDetails : ICollectionItemDetails<LogMessageDTO>
	{
		public LogMessageDetails(LogMessageDTO logMessageDTO)
		{
			Object     = logMessageDTO;
			// OrdinalIgnoreCase lets lookups such as "id" or "TEXT" hit these keys; with a null
			// DTO the dictionary stays empty.
			Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

			if (logMessageDTO == null)
				return;

			Properties.Add(nameof(LogMessageDTO.Id),                 logMessageDTO.Id);
			Properties.Add(nameof(LogMessageDTO.Text),               logMessageDTO.Text ?? string.Empty);
			// Stores the enum member name as a string, which ToText casts to string and prints in
			// brackets.
			Properties.Add(nameof(LogMessageDTO.Type),               System.Enum.GetName(typeof(MessageStatusType), logMessageDTO.Type));
			Properties.Add(nameof(LogMessageDTO.ActionName),         logMessageDTO.ActionName ?? string.Empty);
			Properties.Add(nameof(LogMessageDTO.ExpandedActionName), logMessageDTO.ExpandedActionName ?? string.Empty);
			Properties.Add(nameof(LogMessageDTO.StageName),          logMessageDTO.StageName ?? string.Empty);
			// Converted to local time here, so the time column in ToText shows local clock time.
			Properties.Add(nameof(LogMessageDTO.TimeStamp),          logMessageDTO.TimeStamp.ToLocalTime());
			Properties.Add(nameof(LogMessageDTO.Depth),              logMessageDTO.Depth);
			Properties.Add("Line",                                   logMessageDTO.ToString());
		}

		public IDictionary<string, object> Properties { get; }

		public LogMessageDTO Object { get; }

		public override string ToString()
		{
			// Text is absent only when the object was built from a null DTO, in which case this
			// returns the default type-name text.
			return !Properties.ContainsKey(nameof(LogMessageDTO.Text)) ? base.ToString() : Properties[nameof(LogMessageDTO.Text)].ToString();
		}
	}

	public class LogMessagesDescriptor : TypedCollectionDescriptor<LogMessageDTO, LogMessageDetails>
	{
		protected LogMessagesDescriptor()
			=> items = new List<LogMessageDTO>();

		public LogMessagesDescriptor(IEnumerable<LogMessageDTO> logMessages) : this()
		{
			items        = new List<LogMessageDTO>();
			// Details are built lazily from the messages ordered by Id; a null input yields an
			// empty list instead of null.
			itemDetails  = logMessages?.OrderBy(m => m.Id).Select(m => new LogMessageDetails(m)) ?? new List<LogMessageDetails>();
		}

		public override IDescriptor Parent { get; set; }

		/// <summary>
		/// Each access returns a fresh template with no details of its own; member evaluation reads
		/// values from the parent passed in.
		/// </summary>
		public override IDescriptor ItemDescriptor => new LogMessageDescriptor();

		public override TypedCollectionDescriptor<LogMessageDTO, LogMessageDetails> CollectionDescriptor => new LogMessagesDescriptor();

		protected object ToTextFunc(IDescriptor parent, string[] parameters)
		{
			if (parent == null)
				throw new QueryException("Parent is null for ToText function");

			var logMessages = GetParentValueAsCollection(parent, "ToText");

			if (logMessages == null)
				throw new QueryException($"Collection is missing for ToText function on '{parent.FullPath}'");

			if (!logMessages.Any())
				return string.Empty;

			var text        = new StringBuilder();
			var lastStageName  = string.Empty;
			var lastActionName = string.Empty;

			// Sorting again by Id keeps the grouping in message order whatever order the
			// collection returns; the (long) unbox requires Id to be stored as a long.
			foreach (var message in logMessages.OrderBy(l => (long) l.Properties["Id"]))
			{
				var id             = (long) message.Properties["Id"];
				var messageText    = (string) message.Properties[nameof(LogMessageDTO.Text)];
				var messageType    = (string) message.Properties[nameof(LogMessageDTO.Type)];
				var messageStage   = (string) message.Properties[nameof(LogMessageDTO.StageName)];
				var messageAction  = (string) message.Properties[nameof(LogMessageDTO.ActionName)];
				var messageTimeStamp = (DateTime) message.Properties[nameof(LogMessageDTO.TimeStamp)];

				if (string.IsNullOrWhiteSpace(messageStage))
					messageStage = "Unknown Stage";

				// Headers print only when the value differs from the previous message's. For
				// example, three messages in stage A with actions X, X, Y give "Stage: A",
				// "Action: X", two lines, "Action: Y", one line. The action comparison ignores the
				// stage, so a new stage with the same action name gets no new Action header.
				if (messageStage != lastStageName)
					text.AppendLine($"Stage: {messageStage}");

				lastStageName = messageStage;

				if (string.IsNullOrWhiteSpace(messageAction))
					messageAction = "Unknown Action";

				if (messageAction != lastActionName)
					text.AppendLine($"Action: {messageAction}");

				lastActionName = messageAction;

				// T is the long time pattern of the current culture, followed by the bracketed
				// type name and the message text.
				text.AppendLine($"{messageTimeStamp:T} [{messageType}] {messageText}");
			}

			return text.ToString();
		}

		protected object ToLinesFunc(IDescriptor parent, string[] parameters)
		{
			if (parent == null)
				throw new QueryException("Parent is null for ToLines function");

			var logMessages = GetParentValueAsCollection(parent, "ToLines");

			if (logMessages == null)
				throw new QueryException($"Collection is missing for ToLines function on '{parent.FullPath}'");

			// Selecting over the empty collection yields an empty sequence, not a single empty
			// string.
			if (logMessages.Count() < 1)
				return logMessages.Select(x => string.Empty);

			// The projection is deferred, so lines are produced only when the caller enumerates
			// the result.
			return logMessages.Select(x =>
			                          {
				                          var lineProperty = x.Properties["Line"];
				                          var line         = lineProperty.ToString();

				                          if (string.IsNullOrEmpty(line))
					                          return string.Empty;

				                          // A value whose ToString returns its own type name
				                          // carries no message text, so it maps to an empty line.
				                          if (line == lineProperty.GetType().ToString())
					                          return string.Empty;

				                          return line;
			                          });
		}

		public override bool TryGetMember(string name, out IDescriptor descriptor)
		{
			descriptor = null;

			if (!string.IsNullOrEmpty(name))
			{
				// Function names are checked before the base members, so they take precedence over
				// any base member with the same name.
				if (name.Equals("ToText", StringComparison.OrdinalIgnoreCase))
				{
					descriptor = new FunctionDescriptor(this, new TextDescriptor(), ToTextFunc, new ParameterDefinition[0], "Gets the list of log messages as text with one message per line");

					return true;
				}

				if (name.Equals("ToLines", StringComparison.OrdinalIgnoreCase))
				{
					descriptor = new FunctionDescriptor(this, new StringCollectionDescriptor(), ToLinesFunc, new ParameterDefinition[0], "Gets the list of log messages as a list of strings");

					return true;
				}
			}

			return base.TryGetMember(name, out descriptor);
		}

		public override IEnumerable<string> GetMemberNames()
		{
			var fields = new List<string> { "ToText", "ToLines" };

			fields.AddRange(base.GetMemberNames());

			return fields;
		}
	}
}
