/*
 * Activation request naming a book by numeric identifier instead of by URL, plus the optional
 * start position.
 */
namespace TormeRa.Infractructure.ExternalActivation
{
    public class ExternalActivationIdentifier : ExternalActivationBase
    {

        public ExternalActivationIdentifier(int identifier, string location, string page)
            : base(location, page)
        {
            Identifier = identifier;
        }

        public int Identifier { get; }
    }
}
