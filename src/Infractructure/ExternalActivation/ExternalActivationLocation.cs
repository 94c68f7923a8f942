/*
 * Start position given either as a page number or as a location string. Whichever constructor is
 * used, the other property stays null.
 */
namespace TormeRa.Infractructure.ExternalActivation
{
    public class ExternalActivationLocation
    {
        public ExternalActivationLocation(int page)
        {
            Page = page;
        }

        public ExternalActivationLocation(string location)
        {
            Location = location;
        }

        public int? Page { get; }
        public string Location { get; }
    }
}
