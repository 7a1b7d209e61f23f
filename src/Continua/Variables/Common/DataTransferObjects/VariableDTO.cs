/*
 * Carries one variable through a data contract named Variable, with its members serialized in the
 * fixed order 1 to 15. The public constructor masks non-empty Password values. Clone builds its
 * copy through the private constructor, which chains to the public one.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using Continua.Common.Expressions;
using Continua.DTO;

namespace Continua.Variables.Common.DataTransferObjects
{
	[DataContract(Name = "Variable")]
	public class VariableDTO : DataTransferObject
	{
		public VariableDTO()
		{
		}

		public VariableDTO(string name, string desc, string value, ElementType type, bool maskValue, bool expandExpressions, bool overridesParent)
		{
			Name = name;
			Description = desc;
			ElementType = type;
			MaskValue = maskValue;
			ExpandExpressions = expandExpressions;
			OverridesParent = overridesParent;

			// This reads the ElementType property set above, so it must come after that
			// assignment. For example, a Password with value "abc" is stored as asterisks, while a
			// null or empty value passes through unchanged.
			Value = ElementType == ElementType.Password && !string.IsNullOrEmpty(value) ? "**********" : value;
		}

		/// <summary>
		/// Chains to the public constructor first, so masking still applies, then sets the
		/// environment flag; only Clone calls it.
		/// </summary>
		private VariableDTO(string name, string desc, string value, ElementType type, bool availableAsEnv, bool maskValue, bool expandExpressions, bool overridesParent)
			: this(name, desc, value, type, maskValue, expandExpressions, overridesParent)
		{
			AvailableAsEnvironmentVariable = availableAsEnv;
		}

		#region Properties

		[DataMember(Order = 1)]
		[Description("A unique identifier for this variable")]
		public Guid Id { get; set; }

		[DataMember(Order = 2)]
		[Description("Variable name")]
		public string Name { get; set; }

		[DataMember(Order = 3)]
		[Description("Variable description")]
		public string Description { get; set; }

		/// <summary>
		/// Keeps an empty value as an empty string rather than converting it to null when bound.
		/// </summary>
		[DataMember(Order = 4)]
		[DisplayFormat(ConvertEmptyStringToNull = false)]
		[Description("Variable value")]
		public string Value { get; set; }

		[DataMember(Order = 5)]
		[Description("Variable type")]
		public ElementType ElementType { get; set; }

		[DataMember(Order = 6)]
		public bool AvailableAsEnvironmentVariable { get; set; }

		[DataMember(Order = 7)]
		public bool Constant { get; set; }

		[DataMember(Order = 8)]
		[Description("True if this variable's value should be masked for security when writing to build logs etc.")]
		public bool MaskValue { get; set; }

		[DataMember(Order = 9)]
		[Description("True if expressions in variable's value should be expanded during build")]
		public bool ExpandExpressions { get; set; }

		[DataMember(Order = 10)]
		public bool IsOverridden { get; set; }

		[DataMember(Order = 11)]
		public bool OverridesParent { get; set; }

		[DataMember(Order = 12)]
		public string Namespace { get; set; }

		[DataMember(Order = 13)]
		public bool UpdatedDuringBuild { get; set; }
		
		[DataMember(Order = 14)]
		public bool UpdateReferences { get; set; }

		[DataMember(Order = 15)]
		public bool Persisted { get; set; }
		#endregion

		#region Methods

		/// <summary>
		/// Copies the constructor fields plus Constant and Namespace; Id, IsOverridden,
		/// UpdatedDuringBuild, UpdateReferences and Persisted keep their defaults in the copy.
		/// </summary>
		public override object Clone()
		{
			return new VariableDTO(Name, Description, Value, ElementType, AvailableAsEnvironmentVariable,
				MaskValue, ExpandExpressions, OverridesParent) { Constant = Constant, Namespace = Namespace };
		}

		/// <summary>
		/// Returns the value as stored, which may be masked or null.
		/// </summary>
		public override string ToString()
		{
			return Value;
		}

		#endregion

	}
}
