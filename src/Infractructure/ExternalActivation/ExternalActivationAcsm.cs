/*
 * Activation request for a URL recognized as an ACSM document; the optional start position is
 * handled by the base class.
 */
namespace TormeRa.Infractructure.ExternalActivation
{
    public class ExternalActivationAcsm : ExternalActivationBase
    {
        public ExternalActivationAcsm(string url, string location, string page)
             : base(location, page)
        {
            Url = url;
        }

        public string Url { get; }
    }
}
