/*
 * Contract a library page exposes: its window, the selected item, status and network display, and
 * checks on whether a command should be processed before it is run.
 */
using System.Threading.Tasks;
using System.Windows;
using TormeRa.DocumentDescription;

namespace TormeRa.Pages
{
	public interface ILibraryPage
	{
		Window ContainingWindow { get; }

		void ExitDeleteMode();

		DocumentListBoxItem GetSelectedItem();
		/// <summary>
		/// Each of these returns a bool the caller uses to decide whether to proceed.
		/// </summary>
		bool ShouldProcessOpenAscmFileCommand();
		bool ShouldProcessAddBookCommand();
		bool ShouldProcessDeleteBookCommand();
		bool ShouldProcessShowItemInfoCommand();
		/// <summary>
		/// Returns a Task so callers can await opening the book.
		/// </summary>
		Task OpenBook(LibraryItem libraryItem);

		void SetStatus(string text);
		void SetNetworkStatus(bool available);
	}
  }
