/*
 * Presents a build stage to expressions, where the descriptor's own string value is the stage name
 * and twelve fixed member names each resolve to a typed PropertyValueDescriptor. Each member
 * descriptor holds a lambda that, when evaluated, reads the parent StageDescriptor's StageDetails
 * and looks the member up in its Properties dictionary. GetObject falls back to the Parent's
 * object when no StageDTO was supplied, so a descriptor built with the parameterless constructor
 * reads its values through its parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Descriptors;
using Continua.Shared.Exceptions;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.Descriptors
{
	public class StageDescriptor : StringValueDescriptor
	{
		private StageDetails _propertiesObject;
		private readonly string _name;

		#region Construction

		public StageDescriptor() : base(null)
		{
			Description = "Access to current stage";
		}
		/// <summary>
		/// A null StageDTO gives an empty string value and leaves both fields null, so GetObject
		/// then defers to Parent.
		/// </summary>
		public StageDescriptor(StageDTO stageDto) : base(stageDto?.Name??"")
		{
			if (stageDto == null)
			{
				return;
			}
			_propertiesObject = new StageDetails(stageDto);
			_name = stageDto.Name;
		}

		#endregion

		#region Overrides of ObjectDescriptor

		/// <summary>
		/// Looks the requested name up case-insensitively in GetMemberNames and uses the listed
		/// spelling, so "isSUCCESSFUL" becomes "IsSuccessful" before the switch and before it is
		/// captured in the lambda. The switch chooses the value descriptor type (Boolean, Text,
		/// TimeSpan, DateTime, Numeric or Metrics) and a description. A name that is not in the
		/// list returns false with a null descriptor.
		/// </summary>
		public override bool TryGetMember(string name, out IDescriptor descriptor)
		{
			descriptor = null;
			var members = GetMemberNames();
			var memberName = members.FirstOrDefault(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
			if (!string.IsNullOrEmpty(memberName))
			{
				switch (memberName.ToLowerInvariant())
				{
					case "issuccessful":
						descriptor = new PropertyValueDescriptor(this, new BooleanDescriptor(),
							parent => GetPropertyFunc(parent, memberName));
						descriptor.Description = "True if the current stage is successful";
						return true;

					case "haswarnings":
						descriptor = new PropertyValueDescriptor(this, new BooleanDescriptor(),
							parent => GetPropertyFunc(parent, memberName));
						descriptor.Description = "True if the current stage has warnings";
						return true;

					case "iserror":
						descriptor = new PropertyValueDescriptor(this, new BooleanDescriptor(),
							parent => GetPropertyFunc(parent, memberName));
						descriptor.Description = "True if the current stage has errors";
						return true;

					case "isfailure":
						descriptor = new PropertyValueDescriptor(this, new BooleanDescriptor(),
							parent => GetPropertyFunc(parent, memberName));
						descriptor.Description = "True if the current stage has failures";
						return true;

					case "isspecial":
						descriptor = new PropertyValueDescriptor(this, new BooleanDescriptor(),
							parent => GetPropertyFunc(parent, memberName));
						descriptor.Description = "True if the current stage is a special stage created to run pre- or post-stage events";
						return true;

					case "name":
						descriptor = new PropertyValueDescriptor(this, new TextDescriptor(),
							parent => GetPropertyFunc(parent, memberName));
						descriptor.Description = "The name of the current stage as defined within the workflow editor";
						return true;

					case "agentname":
						descriptor = new PropertyValueDescriptor(this, new TextDescriptor(),
							parent => GetPropertyFunc(parent, memberName));
						descriptor.Description = "The host name of the agent that the current stage is running on";
						return true;

					case "elapsed":
						descriptor = new PropertyValueDescriptor(this, new TimeSpanDescriptor(),
							parent => GetPropertyFunc(parent, memberName));
						descriptor.Description = "The  time period since the current stage was started";
						return true;

					case "finished":
						descriptor = new PropertyValueDescriptor(this, new DateTimeDescriptor(),
							parent => GetPropertyFunc(parent, memberName));
						descriptor.Description = "The date/time when the current stage finished";
						return true;

					case "started":
						descriptor = new PropertyValueDescriptor(this, new DateTimeDescriptor(),
							parent => GetPropertyFunc(parent, memberName));
						descriptor.Description = "The date/time when the current stage was started";
						return true;

					case "order":
						descriptor = new PropertyValueDescriptor(this, new NumericDescriptor(),
							parent => GetPropertyFunc(parent, memberName));
						descriptor.Description = "The running order of the current stage";
						return true;

					case "metrics":
						descriptor = new PropertyValueDescriptor(this, new MetricsDescriptor(),
							parent => GetPropertyFunc(parent, memberName));
						descriptor.Description = "Any metrics recorded by the stage actions";
						return true;

					default:
						descriptor = new PropertyValueDescriptor(this, new TextDescriptor(),
							parent => GetPropertyFunc(parent, memberName));
						return true;
				}
			}
			return false;
		}

		/// <summary>
		/// The parent must be a StageDescriptor whose GetObject yields a StageDetails. Each failed
		/// check throws its own QueryException: a wrong descriptor type, a null object, or an
		/// object of the wrong type.
		/// </summary>
		private StageDetails GetParentValueAsStageProperties(IDescriptor parent, string propertyName)
		{
			var parentStageDescriptor = parent as StageDescriptor;
			if (!(parent is StageDescriptor))
			{
				throw new QueryException($"Parent is missing for property {propertyName}");
			}

			var parentObject = parentStageDescriptor.GetObject();
			if (parentObject == null)
			{
				throw new QueryException($"Parent '{parent.FullPath}' has no value for property {propertyName}");
			}

			var parentValue = parentObject as StageDetails;
			if (parentValue != null)
			{
				return parentValue;
			}
			throw new QueryException($"Parent '{parent.FullPath}' is the wrong type for property {propertyName}");
		}

		/// <summary>
		/// Properties uses a case-insensitive comparer, so the casing of propertyName does not
		/// affect the lookup.
		/// </summary>
		protected object GetPropertyFunc(IDescriptor parent, string propertyName, string exceptionMessageFormatIfEmpty = null)
		{
			var parentValue = GetParentValueAsStageProperties(parent, propertyName);

			if (!parentValue.Properties.ContainsKey(propertyName))
			{
				// This is reached when the StageDetails was built from a null StageDTO, because
				// its Properties dictionary is then empty.
				throw new ArgumentException($"Property {propertyName} was not found on '{parent.FullPath}'");
			}

			return parentValue.Properties[propertyName];
		}

		public override bool HasMembers()
		{
			return true;
		}

		public override object GetObject()
		{
			// Returns the stage's own details when it has them, otherwise whatever the Parent
			// returns, or null when there is no Parent.
			return _propertiesObject ?? Parent?.GetObject();
		}

		#endregion

		#region Overrides of ObjectDescriptor

		public override object GetValue()
		{
			return _name ?? string.Empty;
		}

		public override IEnumerable<string> GetMemberNames()
		{
			// These names also drive TryGetMember's case-insensitive lookup, and each one matches
			// a key that StageDetails adds for a non-null StageDTO.
			return new[] { "Name", "HasWarnings", "IsError", "IsFailure", "IsSuccessful", "Metrics",
				"AgentName", "Elapsed", "Finished", "Started", "IsSpecial", "Order" };
		}
		#endregion
	}
}
