/*
 * Fills the two error dictionaries with their code-to-error entries and a fallback entry used when
 * no code matches. Each entry ties an error code prefix to an enum value and a message resource
 * id; lookups go through RmsdkErrorDictionary.GetErrorInformation, which lets the last matching
 * entry win.
 */
namespace TormeRa.Interop
{
    public class FulfillmentErrorDictionary : RmsdkErrorDictionary<FulfillmentError>
    {
        public FulfillmentErrorDictionary()
        {
            // Order matters only if two codes could both prefix one string; none of the codes
            // listed here is a prefix of another, so at most one matches.
            m_errorInfoList.Add(new RmsdkErrorInformation<FulfillmentError>("E_ACT_NOT_READY", FulfillmentError.NotActivated, "FulfillmentErrorNotActivated"));
            m_errorInfoList.Add(new RmsdkErrorInformation<FulfillmentError>("E_LIC_WRONG_DEVICE_TYPE", FulfillmentError.WrongDeviceType, "FulfillmentErrorWrongDeviceType"));
            m_errorInfoList.Add(new RmsdkErrorInformation<FulfillmentError>("E_ADEPT_NO_TOKEN", FulfillmentError.NoFulfillmentToken, "FulfillmentErrorNoFulfillmentToken"));
            m_errorInfoList.Add(new RmsdkErrorInformation<FulfillmentError>("E_LIC_ALREADY_FULFILLED_BY_ANOTHER_USER", FulfillmentError.LicenseAlreadyFulfilledByAnotherUser, "FulfillmentErrorLicenseAlreadyFulfilledByAnotherUser"));
            m_errorInfoList.Add(new RmsdkErrorInformation<FulfillmentError>("E_LIC_ALREADY_RETURNED", FulfillmentError.LicenseAlreadyReturned, "FulfillmentErrorLicenseAlreadyReturned"));
            m_errorInfoList.Add(new RmsdkErrorInformation<FulfillmentError>("E_LIC_TOO_MANY_LOANS", FulfillmentError.TooManyLoans, "FulfillmentErrorTooManyLoans"));
            m_errorInfoList.Add(new RmsdkErrorInformation<FulfillmentError>("E_NET_PROVIDER_ERROR", FulfillmentError.NetworkProviderError, "FulfillmentErrorNetworkProviderError"));
            m_errorInfoList.Add(new RmsdkErrorInformation<FulfillmentError>("E_RMSERVICES_DATAFETCHFAILED", FulfillmentError.RmServicesDataFetchFailed, "FulfillmentErrorRmServicesDataFetchFailed"));
            m_errorInfoList.Add(new RmsdkErrorInformation<FulfillmentError>("E_STREAM_ERROR", FulfillmentError.StreamError, "FulfillmentErrorStreamError"));
            m_errorInfoList.Add(new RmsdkErrorInformation<FulfillmentError>("E_ADEPT_CORE_PASSHASH_NOT_FOUND", FulfillmentError.CorePassHashNotFound, "FulfillmentErrorCorePassHashNotFound"));
            m_errorInfoList.Add(new RmsdkErrorInformation<FulfillmentError>("W_ADEPT_CORE_WRONG_DEVICE", FulfillmentError.CoreWrongDevice, "FulfillmentErrorCoreWrongDevice"));
            // The same code maps to LicenseServerProblem here but to RequestExpired in
            // ActivationErrorDictionary, so the result depends on which dictionary is asked.
            m_errorInfoList.Add(new RmsdkErrorInformation<FulfillmentError>("E_ADEPT_REQUEST_EXPIRED", FulfillmentError.LicenseServerProblem, "FulfillmentErrorLicenseServerProblem"));

            // Kept outside the list, so it is reached only through the no-match fallback; it
            // shares its message resource with the activation fallback.
            m_genericError = new RmsdkErrorInformation<FulfillmentError>(string.Empty, FulfillmentError.GenericError, "UnspecifiedFailureOnFulfillmentOrActivation");
        }
    }

    public class ActivationErrorDictionary : RmsdkErrorDictionary<ActivationError>
    {
        public ActivationErrorDictionary()
        {
            m_errorInfoList.Add(new RmsdkErrorInformation<ActivationError>("E_ACT_TOO_MANY_ACTIVATIONS", ActivationError.TooManyActivations, "ActivationErrorTooManyActivations"));
            m_errorInfoList.Add(new RmsdkErrorInformation<ActivationError>("E_ADEPT_REQUEST_EXPIRED", ActivationError.RequestExpired, "ActivationErrorRequestExpired"));
            m_errorInfoList.Add(new RmsdkErrorInformation<ActivationError>("E_ADEPT_SIGNIN_ERROR", ActivationError.SignInError, "ActivationErrorSignInError"));
            // Also receives any code containing both E_LANVOVEX and _AUTH, because
            // GetErrorInformation rewrites those to E_AUTH_FAILED before matching.
            m_errorInfoList.Add(new RmsdkErrorInformation<ActivationError>("E_AUTH_FAILED", ActivationError.AuthError, "ActivationErrorAuthError"));

            // Any activation code not listed above, such as E_NET_PROVIDER_ERROR, ends up here.
            m_genericError = new RmsdkErrorInformation<ActivationError>(string.Empty, ActivationError.GenericError, "UnspecifiedFailureOnFulfillmentOrActivation");
        }
    }
}
