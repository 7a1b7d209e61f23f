namespace Continua.Common.Expressions {

	/// <summary>
	/// Comparison operators for conditions, mostly in positive and negated pairs: each negated form
	/// is the even value plus one, so Equals 2 pairs with DoesNotEqual 3.
	/// </summary>
	public enum Operator {

		/// <summary>
		/// Exists
		/// </summary>
		Exists = 0, 

		/// <summary>
		/// Does not exist
		/// </summary>
		DoesNotExist = 1,

		/// <summary>
		/// Equals
		/// </summary>
		Equals = 2, 

		/// <summary>
		/// Does not equl
		/// </summary>
		DoesNotEqual = 3, 

		/// <summary>
		/// Greater than
		/// </summary>
		GreaterThan = 4, 

		/// <summary>
		/// Greater than or equal
		/// </summary>
		GreaterThanOrEqual = 5,

		/// <summary>
		/// Less than
		/// </summary>
		LessThan = 6, 

		/// <summary>
		/// Less tan or equal
		/// </summary>
		LessThanOrEqual = 7,

		/// <summary>
		/// Starts with
		/// </summary>
		StartsWith = 8, 
		
		/// <summary>
		/// Does not start with
		/// </summary>
		DoesNotStartWith = 9,

		/// <summary>
		/// Contains
		/// </summary>
		Contains = 10,
		
		/// <summary>
		/// Does not contain
		/// </summary>
		DoesNotContain = 11,

		/// <summary>
		/// Ends with
		/// </summary>
		EndsWith = 12,
		
		/// <summary>
		/// Does not end with
		/// </summary>
		DoesNotEndWith = 13,

		/// <summary>
		/// Matches
		/// </summary>
		Matches = 14,

		/// <summary>
		/// Does not match
		/// </summary>
		DoesNotMatch = 15,

		/// <summary>
		/// In
		/// </summary>
		In = 16,

		/// <summary>
		/// Not in
		/// </summary>
		NotIn = 17,

		/// <summary>
		/// Between
		/// </summary>
		Between = 18,
		
		/// <summary>
		/// Not between
		/// </summary>
		NotBetween = 19,

	}

}
