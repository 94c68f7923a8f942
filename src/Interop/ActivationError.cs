namespace TormeRa.Interop
{
	/// <summary>
	/// Reasons activation can fail; GenericError is zero and therefore the enum's default value.
	/// </summary>
	public enum ActivationError
	{
		GenericError,
		TooManyActivations,
		RequestExpired,
		SignInError,
		AuthError
	}
}
