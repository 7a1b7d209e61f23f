using System.Runtime.Serialization;

namespace Continua.Common.Membership {
	/// <summary>
	/// The reply to an authentication request.
	/// </summary>
	[DataContract]
	public class AuthenticationResponse {
	}
}
