/*
 * Describes one build log message for the query model: its value is the message text, and its nine
 * members are resolved lazily through property-value descriptors. Each member descriptor calls
 * back into GetPropertyFunc with its parent at evaluation time. That parent must be a
 * LogMessageDescriptor whose GetObject yields a LogMessageDetails, either its own or one taken
 * from its Parent. The member name is then looked up in that object's property dictionary.
 */
using System;
using System.Linq;

using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Descriptors;
using Continua.Shared.Exceptions;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Descriptors
{
	public class LogMessageDescriptor : StringValueDescriptor
	{
		/// <summary>
		/// Null for the parameterless template instance and for a null DTO; GetObject then falls
		/// back to the parent's object.
		/// </summary>
		private LogMessageDetails _propertiesObject;

		public LogMessageDescriptor()
			: base(null)
			=> Description = "Access to log message";

		/// <summary>
		/// With a null DTO the value stays empty and no details are built, so member evaluation
		/// depends on a parent supplying an object.
		/// </summary>
		public LogMessageDescriptor(LogMessageDTO logMessageDTO)
			: base(logMessageDTO?.Text ?? string.Empty)
		{
			if (logMessageDTO == null)
				return;

			_propertiesObject = new LogMessageDetails(logMessageDTO);
			_value            = logMessageDTO.Text;
		}

		public override bool TryGetMember(string name, out IDescriptor descriptor)
		{
			descriptor = null;

			var fields     = GetMemberNames();
			// Matching ignores case, and memberName takes the canonical spelling from
			// GetMemberNames, e.g. "TIMESTAMP" becomes "TimeStamp"; names outside the list fall
			// through to return false.
			var memberName = fields.FirstOrDefault(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));

			if (!string.IsNullOrEmpty(memberName))
				switch (memberName.ToLowerInvariant())
				{
					// Each lambda captures memberName, not name, so the dictionary lookup uses the
					// canonical key; the inner descriptor only fixes the result's type (numeric,
					// text or date-time).
					case "id"                : descriptor = new PropertyValueDescriptor(this, new NumericDescriptor(), parent => GetPropertyFunc(parent, memberName)) { Description = "The id of the message" }; return true;
					case "text"              : descriptor = new PropertyValueDescriptor(this, new TextDescriptor(), parent => GetPropertyFunc(parent, memberName)) { Description = "The text of the message" }; return true;
					case "type"              : descriptor = new PropertyValueDescriptor(this, new TextDescriptor(), parent => GetPropertyFunc(parent, memberName)) { Description = "The type of message (information, warning or error)" }; return true;
					case "actionname"        : descriptor = new PropertyValueDescriptor(this, new TextDescriptor(), parent => GetPropertyFunc(parent, memberName)) { Description = "The name of the action that the message is logged for" }; return true;
					case "expandedactionname": descriptor = new PropertyValueDescriptor(this, new TextDescriptor(), parent => GetPropertyFunc(parent, memberName)) { Description = "The expanded name of the action that the message is logged for" }; return true;
					case "stagename"         : descriptor = new PropertyValueDescriptor(this, new TextDescriptor(), parent => GetPropertyFunc(parent, memberName)) { Description = "The name of the stage that the message is logged for" }; return true;
					case "timestamp"         : descriptor = new PropertyValueDescriptor(this, new DateTimeDescriptor(), parent => GetPropertyFunc(parent, memberName)) { Description = "The date and time this message was logged" }; return true;
					case "depth"             : descriptor = new PropertyValueDescriptor(this, new NumericDescriptor(), parent => GetPropertyFunc(parent, memberName)) { Description = "The depth of this message in the log hierarchy" }; return true;
					case "line"              : descriptor = new PropertyValueDescriptor(this, new TextDescriptor(), parent => GetPropertyFunc(parent, memberName)) { Description = "The message details as a line of text" }; return true;
					default                  : descriptor = new PropertyValueDescriptor(this, new TextDescriptor(), parent => GetPropertyFunc(parent, memberName)); return true;
				}

			return false;
		}

		/// <summary>
		/// Validates the parent in three steps, each with its own QueryException: it must be a
		/// LogMessageDescriptor, its GetObject must be non-null, and that object must be a
		/// LogMessageDetails.
		/// </summary>
		private LogMessageDetails GetParentValueAsLogMessageProperties(IDescriptor parent, string propertyName)
		{
			var descriptor = parent as LogMessageDescriptor;

			if (!(parent is LogMessageDescriptor))
				throw new QueryException($"Parent is missing for property {propertyName}");

			var result = descriptor.GetObject();

			if (result == null)
				throw new QueryException($"Parent '{parent.FullPath}' has no value for property {propertyName}");

			if (result is LogMessageDetails properties)
				return properties;

			throw new QueryException($"Parent '{parent.FullPath}' is the wrong type for property {propertyName}");
		}

		/// <summary>
		/// Reads the value at evaluation time from the parent's details rather than from this
		/// instance, so a template descriptor can serve any message. An absent key raises
		/// ArgumentException rather than QueryException, which happens for every member when the
		/// details were built from a null DTO, since its dictionary is empty.
		/// </summary>
		protected object GetPropertyFunc(IDescriptor parent, string propertyName, string exceptionMessageFormatIfEmpty = null)
		{
			var details = GetParentValueAsLogMessageProperties(parent, propertyName);

			if (!details.Properties.ContainsKey(propertyName))
				throw new ArgumentException($"Property {propertyName} was not found on '{parent.FullPath}'");

			return details.Properties[propertyName];
		}

		public override bool HasMembers()
			=> true;

		/// <summary>
		/// Own details take precedence; otherwise the parent's object is used, and the result is
		/// null when there is no parent.
		/// </summary>
		public override object GetObject()
			=> _propertiesObject ?? Parent?.GetObject();

		public override object GetValue()
		=> _value ?? string.Empty;

		/// <summary>
		/// Line has no DTO property of that name; it matches the extra key that LogMessageDetails
		/// adds from the DTO's ToString.
		/// </summary>
		public override System.Collections.Generic.IEnumerable<string> GetMemberNames()
			=> new[]
			{
				nameof(LogMessageDTO.Id),
				nameof(LogMessageDTO.Text),
				nameof(LogMessageDTO.Type),
				nameof(LogMessageDTO.ActionName),
				nameof(LogMessageDTO.ExpandedActionName),
				nameof(LogMessageDTO.StageName),
				nameof(LogMessageDTO.TimeStamp),
				nameof(LogMessageDTO.Depth),
				"Line",
			};
	}
}
