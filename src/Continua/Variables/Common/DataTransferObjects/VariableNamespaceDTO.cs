/*
 * Describes a named variable namespace with an optional parent namespace and the variables it
 * holds, for serialization.
 */
using System;
using System.Runtime.Serialization;

namespace Continua.Variables.Common.DataTransferObjects
{
	[DataContract]
	public class VariableNamespaceDTO
	{
		[DataMember(Order = 1)]
		public Guid Id { get; set; }

		[DataMember(Order = 2)]
		public string Name { get; set; }

		[DataMember(Order = 3)]
		public virtual VariableNamespaceDTO Parent { get; set; }

		[DataMember(Order = 4)]
		public VariableDTO[] Variables { get; set; }
	}
}
