/*
 * Turns a link with the "tormera" scheme and "read" host into an activation request. Parser reads
 * the url, identifier, location and page query parameters and builds an ACSM, URL or identifier
 * request. Any parsing failure yields null instead of an exception. GetResourceIdFromUrl reads the
 * resid parameter of a given URL.
 */
using System;
using System.Globalization;
using System.Web;

namespace TormeRa.Infractructure.ExternalActivation
{
    public static class ExternalActivationParser
    {
        const string LanvovexProtocol = "tormera";
        const string ProtocolReadVerb = "read";

        const string ParameterUrl = "url";
        const string ParameterIdentifier = "identifier";
        const string ParameterLocation = "location";
        const string ParameterPage = "page";
        const string ParameterResId = "resid";

        public const string AcsmExtension = ".acsm";

        /// <summary>
        /// Returns null for any other scheme or host, when neither url nor identifier is present,
        /// or when the URI, the page or the identifier cannot be parsed.
        /// </summary>
        public static ExternalActivationBase Parser(string protocolUri)
        {
            ExternalActivationBase externalReference = null;

            try
            {
                Uri uri = new Uri(protocolUri);
                if (uri.Scheme == LanvovexProtocol && uri.Host == ProtocolReadVerb)
                {
                    string url = GetParameterValue(uri, ParameterUrl);
                    string identifier = GetParameterValue(uri, ParameterIdentifier);

                    string location = GetParameterValue(uri, ParameterLocation);
                    string page = GetParameterValue(uri, ParameterPage);

                    // First try with an URL
                    if (url != null)
                    {
                        // A url parameter alone decides the request, and identifier is then
                        // ignored. The test finds ".acsm" anywhere in the lower-cased URL, so a
                        // match inside its query also counts.
                        if (url.ToLower().Contains(AcsmExtension))
                        {
                            externalReference = new ExternalActivationAcsm(url, location, page);
                        }
                        else
                        {
                            externalReference = new ExternalActivationUrl(url, location, page);
                        }
                    }
                    // Second try with an Identifier
                    else if (identifier != null)
                    {
                        // The identifier must be an integer. A non-numeric value throws and ends
                        // in the catch below, giving null.
                        externalReference = new ExternalActivationIdentifier(int.Parse(identifier, CultureInfo.InvariantCulture), location, page);
                    }
                }
            }
            catch (Exception)
            {
            }

            return externalReference;
        }

        public static string GetResourceIdFromUrl(string url)
        {
            // Unlike Parser, an invalid URL here throws from the Uri constructor. A missing resid
            // gives null.
            return GetParameterValue(new Uri(url), ParameterResId);
        }

        private static string GetParameterValue(Uri uri, string parameter)
        {
            string value = null;
            try
            {
                // ParseQueryString returns decoded values, so an encoded url parameter comes back
                // in plain form. Get returns null when the parameter is absent.
                value = HttpUtility.ParseQueryString(uri.Query).Get(parameter);
            }
            catch { }

            return value;
        }
    }
}
