namespace TormeRa.Interop
{
	/// <summary>
	/// Reasons fulfillment can fail, fifteen implicitly numbered members from GenericError at zero
	/// to LicenseServerProblem at 14.
	/// </summary>
	public enum FulfillmentError
	{
		/// <summary>
		/// Zero, so an unset value reads as this generic case.
		/// </summary>
		GenericError,
		NotActivated,
		WrongDeviceType,
		NoFulfillmentToken,
		LicenseAlreadyFulfilledByAnotherUser,
		LicenseAlreadyReturned,
		TooManyLoans,
		NetworkProviderError,
		RmServicesDataFetchFailed,
		StreamError,
		CorePassHashNotFound,
		GoogleDeviceLimitReached,
		GenericGoogleError,
		CoreWrongDevice,
		LicenseServerProblem
	}
}
