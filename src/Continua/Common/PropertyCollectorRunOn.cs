/*
 * Data-contract enum with two values, Agent (0) and Server (1).
 */
using System.Runtime.Serialization;

namespace Continua.Common {
	[DataContract]
	public enum PropertyCollectorRunOn {
		[EnumMember]
		Agent = 0,
		[EnumMember]
		Server = 1,
	}
}
