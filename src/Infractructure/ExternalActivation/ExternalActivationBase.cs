/*
 * Common part of every external activation: an optional start position built from either a
 * location string or a page number.
 */
using System.Globalization;

namespace TormeRa.Infractructure.ExternalActivation
{
    public class ExternalActivationBase
    {
        public ExternalActivationBase(string location, string page)
        {
            // A location takes precedence over a page. With neither, ExternalActivationLocation
            // stays null.
            if (location != null)
            {
                ExternalActivationLocation = new ExternalActivationLocation(location);
            }
            else if (page != null)
            {
                // The page must be an integer in invariant format, or int.Parse throws.
                ExternalActivationLocation = new ExternalActivationLocation(int.Parse(page, CultureInfo.InvariantCulture));
            }
        }

        public ExternalActivationLocation ExternalActivationLocation { get; }
    }
}
