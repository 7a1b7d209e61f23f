using System.Runtime.Serialization;

namespace Continua.Common.Stepping {

	/// <summary>
	/// Severity order runs from Debug, lowest, up to Fatal; EnumMember keeps names on the wire.
	/// </summary>
	[DataContract]
	public enum MessageStatusType {

		/// <summary>
		/// Debug
		/// </summary>
		[EnumMember]
		Debug = 0,

		/// <summary>
		/// Success
		/// </summary>
		[EnumMember]
		Success = 1,

		/// <summary>
		/// Information
		/// </summary>
		[EnumMember]
		Information = 2,

		/// <summary>
		/// Warning
		/// </summary>
		[EnumMember]
		Warning = 3,

		/// <summary>
		/// Error
		/// </summary>
		[EnumMember]
		Error = 4,

		/// <summary>
		/// Fatal
		/// </summary>
		[EnumMember]
		Fatal = 5,

	}

}
