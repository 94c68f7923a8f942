namespace TormeRa.Interop
{
	/// <summary>
	/// Reasons a document fails to load, explicitly numbered 0 to 10 without gaps.
	/// </summary>
	public enum DocLoadError
	{
		/// <summary>
		/// Being zero, this is also the default value of an unset field.
		/// </summary>
		PassHashRequired = 0,
		PasswordRequired = 1,
		NoLicensePresent = 2,
		NoValidLicense = 3,
		LoanExpired = 4,
		LoanTokensNotPresent = 5,
		LoanTokenNotFound = 6,
		LoanNotOnRecord = 7,
		AddAccountRequired = 8,
		PackageBadReference = 9,
		PackageMissingAttribute = 10
	}
}
