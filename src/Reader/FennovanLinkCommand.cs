/*
 * Turns a link in the reader's own scheme into a command object. CreateInstance checks for and
 * strips the scheme prefix, then asks each factory in turn whether the remainder starts with its
 * command name. The first factory that matches builds the command from the text after the first
 * slash. Each command gets the view model, the dispatcher and the internal-browsing flag.
 */
using System.Windows.Threading;
using TormeRa.Pages;
using TormeRa.ViewModels;

namespace TormeRa.Reader
{
    public abstract class FennovanLinkCommandFactory
    {
        private const string c_argumentSeparator = "/";

        protected abstract string CommandName { get; }

        public abstract FennovanLinkCommand CreateInstance(string linkArgument, LibraryViewModel viewModel, Dispatcher dispatcher, bool isInternalWebBrowsing);

        public bool MatchCommand(string link)
        {
            // Only the link is lowercased, so a command name must itself be lowercase. This is a
            // prefix test, so "downloads/x" would also match "download".
            return link.ToLowerInvariant().StartsWith(CommandName);
        }

        public virtual string ExtractLinkArgument(string link)
        {
            int slashPosition = link.IndexOf(c_argumentSeparator);
            if (slashPosition < 0)
            {
                return string.Empty;
            }
            else
            {
                return link.Substring(slashPosition + 1);
            }
        }

    }

    public abstract class FennovanLinkCommand
    {
        /// <summary>
        /// Order matters: the first factory whose MatchCommand returns true wins.
        /// </summary>
        private static readonly FennovanLinkCommandFactory[] s_fennovanLinkCommandFactories =
        {
            new FennovanLinkDownloadCommandFactory(),
            new FennovanLinkFulfillCommandFactory()
        };

        /// <summary>
        /// Built once, on first use of the type, from the localized scheme name followed by "://".
        /// </summary>
        private static readonly string s_readerLinkPrefix = App.GetString("LinkCommandScheme") + "://";

        private readonly LibraryViewModel m_libraryViewModel;
        private readonly Dispatcher m_dispatcher;
        private readonly bool m_isInternalWebBrowsing;

        public abstract bool Execute();

        public FennovanLinkCommand(LibraryViewModel viewModel, Dispatcher dispatcher, bool isInternalWebBrowsing)
        {
            m_libraryViewModel = viewModel;
            m_dispatcher = dispatcher;
            m_isInternalWebBrowsing = isInternalWebBrowsing;
        }

        public static FennovanLinkCommand CreateInstance(string link, LibraryViewModel viewModel, Dispatcher dispatcher, bool isInternalWebBrowsing)
        {
            // This prefix check is case-sensitive, unlike the command-name match. A link without
            // the prefix, or with no matching command, yields null.
            if (!link.StartsWith(s_readerLinkPrefix))
            {
                return null;
            }

            link = link.Substring(s_readerLinkPrefix.Length);
            foreach (FennovanLinkCommandFactory factory in s_fennovanLinkCommandFactories)
            {
                if (factory.MatchCommand(link))
                    return factory.CreateInstance(factory.ExtractLinkArgument(link), viewModel, dispatcher, isInternalWebBrowsing);
            }
            return null;
        }

        protected LibraryViewModel ViewModel { get { return m_libraryViewModel; } }
        protected Dispatcher Dispatcher { get { return m_dispatcher; } }
        protected bool IsInternalWebBrowsing { get { return m_isInternalWebBrowsing; } }
    }
}
