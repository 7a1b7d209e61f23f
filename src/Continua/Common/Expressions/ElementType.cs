using System.Runtime.Serialization;

namespace Continua.Common.Expressions {

	/// <summary>
	/// Kind of value an expression element holds, driving how it is entered and compared;
	/// Expression means one value picked from a list.
	/// </summary>
	[DataContract]
	public enum ElementType {
		
		/// <summary>
		/// Single value from list
		/// </summary>
		[EnumMember]
		Expression = 0,
		
		/// <summary>
		/// Free form text
		/// </summary>
		[EnumMember]
		Text = 1,

        /// <summary>
        /// Numeric
        /// </summary>
        [EnumMember]
		Numeric = 2,

        /// <summary>
        /// DateTime
        /// </summary>
        [EnumMember]
		DateTime = 3,

        /// <summary>
        /// Date
        /// </summary>
        [EnumMember]
		Date = 4,

        /// <summary>
        /// Time
        /// </summary>
        [EnumMember]
		Time = 5,

        /// <summary>
        /// Password
        /// </summary>
        [EnumMember]
		Password = 6,

		[EnumMember]
		Unknown = 7,

		[EnumMember]
		Version = 8,

		[EnumMember]
		Constant = 9
	}

}
