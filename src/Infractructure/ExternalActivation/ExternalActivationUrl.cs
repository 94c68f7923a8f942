/*
 * Activation request for a URL that is not an ACSM document, with the optional start position from
 * the base class.
 */
namespace TormeRa.Infractructure.ExternalActivation
{
    public class ExternalActivationUrl : ExternalActivationBase
    {
        public ExternalActivationUrl(string url, string location, string page)
             : base(location, page)
        {
            Url = url;
        }

        public string Url { get; }
    }
}
