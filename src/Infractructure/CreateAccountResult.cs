namespace TormeRa.Infractructure
{
	/// <summary>
	/// Outcomes of creating an account; Success is zero, while the others name distinct failure
	/// reasons.
	/// </summary>
	public enum CreateAccountResult
	{
		Success,
		Exists,
		ExistsUnvalidated,
		PasswordLength,
		PasswordComplexity,
		EmailInvalid,
		FullNameInvalid,
		Error
	};
}
