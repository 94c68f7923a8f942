/*
 * Pairs a page name with its CFI location, whose nodes are parsed on first use.
 */
namespace TormeRa.Infractructure
{
    public class EpubPageName
    {
        public EpubPageName(string cfi, string pageName)
        {
            EpubCfi = new EpubCfi(cfi);
            Name = pageName;
        }

        public string Name { get; }

        public EpubCfi EpubCfi { get; }
    }
}
