/*
 * Outcomes of an authentication attempt: success, or one of four failure reasons.
 */
namespace Continua.Common.Membership {
	public enum AuthenticationResult {
		Authenticated,
		IdentityNotFound,
		TooManyFailedAttempts,
		CredentialsDoNotMatch,
		UserDisabled
	}
}
