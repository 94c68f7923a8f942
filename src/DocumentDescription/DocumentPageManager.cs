/*
 * Drives page navigation for an open document through a native renderer and maps positions to
 * display page names. Each navigation path checks the loan before moving, runs the before-change
 * callback, moves the native renderer, then refreshes rendering, link boxes and the type-specific
 * page position and logs the page read. Jumps can record the position being left on a back-page
 * stack that is inherited from the previous manager. Page names are built once in the constructor,
 * from native PDF page labels, from a per-book JSON map of EPUB CFIs searched by binary search, or
 * from plain one-based numbers.
 */
namespace TormeRa.DocumentDescription
{
	using TormeRa.Infractructure;
	using TormeRa.Interop;
	using TormeRa.Pages;
	using TormeRa.Settings;
	using Newtonsoft.Json;
	using NLog;
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Text;
	using System.Windows;

	public class DocumentPageManager
	{
		private readonly IntPtr m_nativeDoc;
		private readonly IntPtr m_renderer;
		private readonly Document m_document;
		private readonly DocumentLibraryItem m_libraryItem;
		private readonly IDocumentPage m_documentPage;
		/// <summary>
		/// Taken over from the manager this one replaces (see constructor), so back navigation
		/// survives the manager being rebuilt.
		/// </summary>
		private readonly BackPageStack m_backPageStack;
		/// <summary>
		/// Filled lazily by TotalPages from the native document on first read and not re-read
		/// afterwards.
		/// </summary>
		private double? m_totalPageCount;
		/// <summary>
		/// Link hit boxes for the current screen, recomputed after every position change.
		/// </summary>
		private InternalLinkInfo[] m_linkInfos;
		private readonly string _bookCoverName;
		public Action UpdatePageRenderMethod { get; set; }
		public Action BeforePageChangeMethod { get; set; }

		public bool IsPdf { get; }

		public Location CurrentLocation { get => this.m_renderer != IntPtr.Zero ? NativeCommandExecutor.Instance.GetCurrentLocation(this.m_renderer) : null; }
		public double CurrentPage => this.m_renderer != IntPtr.Zero ? NativeCommandExecutor.Instance.GetCurrentPagePosition(this.m_renderer) : 0;

		/// <inheritdoc cref="CurrentHumanReadablePage"/>
		public int CurrentHumanReadablePage
		{
			// Truncates the fractional page position and makes it one-based: position 4.7 reads as
			// page 5.
			get => (int)this.CurrentPage + 1;

			// Setting a page records the current position on the back-page stack, because
			// JumpToPage gets true; setting 5 jumps to zero-based page 4.
			set => this.JumpToPage(value - 1, true);
		}

		/// <inheritdoc cref="GetPageName(double page)"/>
		public string CurrentPageName => this.GetPageName(this.CurrentPage);

		/// <summary>
		/// This property gets the total amount of pages in the document.
		/// </summary>
		public double TotalPages
		{
			get
			{
				if (this.m_nativeDoc == IntPtr.Zero)
				{
					throw new InvalidOperationException();
				}
				// The page count is asked of the native side once and then served from the cache.
				if (!this.m_totalPageCount.HasValue)
				{
					this.m_totalPageCount = NativeCommandExecutor.Instance.GetPageCount(this.m_nativeDoc);
				}
				return this.m_totalPageCount.Value;
			}
		}

		/// <summary>
		/// Set by SetupPageNames to the number of page names that parse as integers.
		/// </summary>
		public int TotalPagesNoLiteral { get; set; }
		/// <summary>
		/// Uses the zero-based position, so position 49 of 100 gives 49%, while
		/// CurrentHumanReadablePercentage gives 50% for the same spot.
		/// </summary>
		public double CurrentPercentage => this.TotalPages > 0 ? ((this.CurrentPage) / this.TotalPages) * 100 : 0;

		public double CurrentHumanReadablePercentage => this.TotalPages > 0 ? (this.CurrentHumanReadablePage / this.TotalPages) * 100 : 0;

		public string CurrentBookmark => this.m_document.GetBookmarkFromCurrentLocation();

		public bool HasEpubPageMap { get; private set; }

		private Logger log = LogManager.GetCurrentClassLogger();
		private readonly IDictionary<string, string> _dictionaryPageNames = new Dictionary<string, string>();
		private readonly List<EpubPageName> _listEpubPageNames = new List<EpubPageName>();
		/// <summary>
		/// Maps whole EPUB page numbers to native text locations, filled by
		/// GetPageNameFromEpubPage; TryAdd leaves an existing entry in place.
		/// </summary>
		private readonly ConcurrentDictionary<double, string> _dictionaryPagesToLocationInText = new ConcurrentDictionary<double, string>();

		public DocumentPageManager(IntPtr nativeDoc, IntPtr renderer, Document document, DocumentLibraryItem libraryItem, DocumentPageManager previousPageManager)
		{
			this.m_nativeDoc = nativeDoc;
			this.m_renderer = renderer;
			this.m_document = document;
			this.m_libraryItem = libraryItem;
			// The document page must be fetched before the back-page stack, since a fresh stack is
			// built around it.
			this.m_documentPage = App.Instance.DocumentPage;
			//Handle the back page stack
			this.m_backPageStack = previousPageManager != null ? previousPageManager.m_backPageStack : new BackPageStack(this.m_documentPage);
			// Loads link boxes for the starting position so IsPointInsideLinkBox works before any
			// navigation.
			this.UpdateLinkInfos();

			// IsPdf must be set before SetupPageNames, because it chooses between the PDF and EPUB
			// name sources.
			this.IsPdf = this.m_libraryItem.TypeCharacteristics is PdfCharacteristics;

			this._bookCoverName = App.GetString("Cover");

			this.SetupPageNames();
		}

		public void JumpToLocation(Location location, bool updateBackPageStack)
		{
			if (this.m_renderer == IntPtr.Zero)
			{
				throw new InvalidOperationException("Cannot set location without renderer.");
			}

			// An expired loan shows a message and leaves the position unchanged without an error.
			if (!this.CheckIfNavigationIsPossible())
			{
				return;
			}

			this.BeforePageChange();
			//Get a location for the back page
			BackPage oldBackPage = updateBackPageStack ? new BackPage(this) : null;
			//Set the current position
			NativeCommandExecutor.Instance.NavigateToLocation(this.m_renderer, location);
			//Update anything that may change after position change
			this.UpdatePositionRelatedItems();
			//Log the current page
			this.LogCurrentPage();
			//Update the back page stack
			if (updateBackPageStack)
			{
				// The back page was captured before navigating, so it holds the position being
				// left, and it is pushed only after the move completed.
				this.m_backPageStack.Push(oldBackPage);
			}
		}

		public void JumpToPage(double page, bool updateBackPageStack)
		{
			if (!this.CheckIfNavigationIsPossible())
			{
				return;
			}

			// Clamps to the valid zero-based range: with 10 pages, 12 becomes 9 and -3 becomes 0.
			if (page < 0)
			{
				page = 0;
			}
			else if (page >= this.TotalPages)
			{
				page = this.TotalPages - 1;
			}

			this.BeforePageChange();

			//Get a location for the back page
			BackPage oldBackPage = updateBackPageStack ? new BackPage(this) : null;
			//Set the current position
			NativeCommandExecutor.Instance.NavigateToPagePosition(this.m_nativeDoc, this.m_renderer, page);
			//Update anything that may change after position change
			this.UpdatePositionRelatedItems();
			//Log the current page
			this.LogCurrentPage();
			//Update the back page stack
			if (updateBackPageStack)
			{
				this.m_backPageStack.Push(oldBackPage);
			}
		}

		public void ReturnToBackPage()
		{
			if (this.m_renderer == IntPtr.Zero)
			{
				throw new InvalidOperationException("Cannot set location without renderer.");
			}

			if (!this.CheckIfNavigationIsPossible())
			{
				return;
			}

			// The popped entry is not pushed again, so returning does not add history, and if its
			// bookmark resolves to no location the entry is dropped without moving.
			BackPage backPage = this.m_backPageStack.Pop();

			//If, for whatever reason, we did not get a back page, do not do anything
			if (backPage == null)
			{
				return;
			}

			using (Location loc = NativeCommandExecutor.Instance.GetLocationFromBookmark(this.m_nativeDoc, backPage.Bookmark))
			{
				if (loc != null)
				{
					this.BeforePageChange();

					//Set the current position
					NativeCommandExecutor.Instance.NavigateToLocation(this.m_renderer, loc);
					//Update anything that may change after position change
					this.UpdatePositionRelatedItems();
					//Log the current page
					this.LogCurrentPage();
				}
			}
		}

		public void JumpToCfi(string cfi, bool updateBackPageStack)
		{
			// Resolves the CFI through the Document wrapper and disposes the location after the
			// jump; the loan check happens inside JumpToLocation.
			using (Location loc = this.m_document.GetLocationFromBookmark(cfi))
			{
				this.JumpToLocation(loc, updateBackPageStack);
			}
		}

		public bool NextScreen()
		{
			if (!this.CheckIfNavigationIsPossible())
			{
				return false;//Document is expired, return false
			}
			// The before-change callback runs even when the native turn then fails and false is
			// returned.
			this.BeforePageChange();
			bool result = NativeCommandExecutor.Instance.NextScreen(this.m_renderer);
			// A successful turn is only registered with the back-page stack, not pushed as the
			// jump methods do.
			if (result)
			{
				//Update anything that may change after position change
				this.UpdatePositionRelatedItems();
				//Log the current page
				this.LogCurrentPage();
				//Update the back page stack
				this.m_backPageStack.RegisterPageTurn();
			}
			return result;
		}

		public bool PreviousScreen()
		{
			if (!this.CheckIfNavigationIsPossible())
			{
				return false;//Document is expired, return false
			}
			this.BeforePageChange();
			bool result = NativeCommandExecutor.Instance.PreviousScreen(this.m_renderer);
			if (result)
			{
				//Update anything that may change after position change
				this.UpdatePositionRelatedItems();
				//Log the current page
				this.LogCurrentPage();
				//Update the back page stack
				this.m_backPageStack.RegisterPageTurn();
			}
			return result;
		}

		public void NavigateToBookmark(string bookmark, bool updateBackPageStack)
		{
			// Resolves the bookmark through the native executor directly, unlike JumpToCfi, which
			// goes through the Document.
			using (Location location = NativeCommandExecutor.Instance.GetLocationFromBookmark(this.m_nativeDoc, bookmark))
			{
				this.JumpToLocation(location, updateBackPageStack);
			}
		}

		public bool IsPointInsideLinkBox(Point point)
		{
			// Reports false until link infos exist for the current screen.
			return this.m_linkInfos != null && this.m_linkInfos.Any(l => l.IsPointInLink(point));
		}

		private void UpdateLinkInfos()
		{
			this.m_linkInfos = this.m_document.GetCurrentLinkInfos();
		}

		public void UpdatePositionRelatedItems()
		{
			// The page is re-rendered first; link boxes and the type-specific position display are
			// then refreshed from the new position.
			this.UpdatePageRenderMethod?.Invoke();

			this.UpdateLinkInfos();
			this.m_libraryItem.TypeCharacteristics.UpdatePagePosition(this.m_documentPage);
		}

		public void UpdateBackPageStack(BackPage backPage)
		{
			this.m_backPageStack.Push(backPage);
		}

		public bool CheckIfNavigationIsPossible()
		{
			// An item without an expiry date can always be navigated; otherwise the expiry is
			// compared with local now.
			if (this.m_libraryItem.LoanExpirationDate.HasValue && this.m_libraryItem.LoanExpirationDate.Value < DateTime.Now)
			{
				App.DisplaySimpleMessage("LoanExpiredTitle", "LoanExpiredMessage");
				return false;
			}
			return true;
		}

		private void BeforePageChange()
		{
			this.BeforePageChangeMethod?.Invoke();
		}

		public void LogCurrentPage()
		{
			try
			{
				// Only items tied to a remote book are reported: PDF sends the document's page
				// number, EPUB the zero-based human-readable page, each with the rendered width.
				if (this.m_libraryItem.LanvovexBook != null)
				{
					double currentPage = this.m_document.GetPageNumberFromCurrentLocation();
					if (this.m_libraryItem.TypeCharacteristics is PdfCharacteristics)
					{
						App.LanvovexAnalytics.AddPageReadEvent(this.m_libraryItem.LanvovexBook.id, currentPage, this.m_document.RenderedSize.Width);
					}
					else if (this.m_libraryItem.TypeCharacteristics is EPubCharacteristics)
					{
						App.LanvovexAnalytics.AddPageReadEvent(this.m_libraryItem.LanvovexBook.id, this.CurrentHumanReadablePage - 1, this.m_document.RenderedSize.Width);
					}
				}
			}
			catch (Exception e)
			{
				// Failures are logged and swallowed, so a reporting problem does not interrupt
				// navigation.
				this.log.Error(e,"Exception while trying to report a page navigation");
			}
		}

		public void SetupPageNames()
		{
			// Runs only while both name stores are empty, so later calls change nothing; for names
			// Cover, i, 1, 2 the stored integer count is 2.
			if (!_dictionaryPageNames.Any() && !_listEpubPageNames.Any())
			{
				if (this.IsPdf)
				{
					this.SetupPdfPageNames();
				}
				else
				{
					this.SetupEpubPageNames();
				}

				// The pages named by a number, not by a literal (e.g. "xii" or "Cover")
				this.TotalPagesNoLiteral = this._dictionaryPageNames.Values.Concat(this._listEpubPageNames.Select(p => p.Name)).Count(name => int.TryParse(name, out _));
			}
		}

		private void SetupPdfPageNames()
		{
			#region Pdf page name

			//PDF case
			for (int i = 0; i < this.TotalPages; i++)
			{
				string pageName;
				try
				{
					// The buffer is sized from the native name length plus two characters, and its
					// capacity is passed back as the write limit.
					StringBuilder pageInfoSb = new StringBuilder(NativeCommandExecutor.Instance.GetPageNameSize(this.m_nativeDoc, i) + 2);
					NativeCommandExecutor.Instance.GetPageName(this.m_nativeDoc, i, pageInfoSb, pageInfoSb.Capacity);
					pageName = pageInfoSb.ToString();
				}
				catch
				{
					// If the native label cannot be read, the page falls back to its one-based
					// number, so index 0 is named 1.
					pageName = (i + 1).ToString();
				}

				// Keys are zero-based page indices as strings, which GetPageName looks up with the
				// truncated page.
				_dictionaryPageNames.Add(i.ToString(), pageName);
			}

			#endregion
		}

		private void SetupEpubPageNames()
		{
			#region Epub page name

			// Epub case
			var jsonFile = this.m_libraryItem.LanvovexBook != null ? $"{Path.Combine(AppSettings.EpubPageNamesPath, $"{this.m_libraryItem.LanvovexBook.id.ToString()}.json")}" : "None.json";
			// Without a remote book the path is a relative None.json, so a map is used only if
			// such a file exists relative to the working directory.
			this.HasEpubPageMap = File.Exists(jsonFile);

			if (this.HasEpubPageMap)
			{
				try
				{
					// SearchClosestPageMapping binary-searches this list, so it relies on the file
					// listing entries in ascending CFI order; any read or parse failure turns the
					// map off.
					var epubPageNames = JsonConvert.DeserializeObject<List<EpubPageNameOnlyDeserialization>>(File.ReadAllText(jsonFile));
					foreach (var epubPageName in epubPageNames)
					{
						this._listEpubPageNames.Add(new EpubPageName(epubPageName.Cfi, epubPageName.Name));
					}
				}
				catch
				{
					this.HasEpubPageMap = false;
				}
			}

			if (!this.HasEpubPageMap)
			{
				// Fallback names are plain one-based numbers keyed by zero-based index.
				for (int i = 0; i < this.TotalPages; i++)
				{
					this._dictionaryPageNames.Add(i.ToString(), (i + 1).ToString());
				}
			}

			#endregion
		}

		public string GetPageName(double page)
		{
			string pageName = "";

			// Negative pages yield an empty name; a page past the last stored index makes the
			// dictionary indexer throw KeyNotFoundException.
			if (page >= 0)
			{
				if (this.IsPdf || !this.HasEpubPageMap)
				{
					pageName = _dictionaryPageNames[((int)page).ToString()];
				}
				else
				{
					//Epub case
					pageName = this.GetPageNameFromEpubPage(page);
				}
			}

			return pageName;
		}

		public string GetPageNameFromLocation(Location location)
		{
			string pageName;

			if (this.IsPdf || !this.HasEpubPageMap)
			{
				// Same lookup as GetPageName, but without its check for negative pages.
				pageName = _dictionaryPageNames[((int)location.Page).ToString()];
			}
			else
			{
				//Epub case
				pageName = this.GetPageNameFromEpubPage(location.Page);
			}

			return pageName;
		}

		public double GetPageFromPageName(string pageName)
		{
			// double.MinValue means no match, and it is also returned when a matching CFI cannot
			// be resolved to a location.
			double locationInDocument = double.MinValue;

			pageName = pageName.Trim();
			if (this.IsPdf || !this.HasEpubPageMap)
			{
				foreach (var item in this._dictionaryPageNames)
				{
					// The name is trimmed and compared case-insensitively under the current
					// culture, and the first match wins: " xii " finds a page named XII.
					if (string.Equals(item.Value, pageName, StringComparison.CurrentCultureIgnoreCase))
					{
						locationInDocument = int.Parse(item.Key);
						break;
					}
				}
			}
			else
			{
				foreach (var epubPageName in this._listEpubPageNames)
				{
					if (string.Equals(epubPageName.Name, pageName, StringComparison.CurrentCultureIgnoreCase))
					{
						var location = m_document.GetLocationFromBookmark(epubPageName.EpubCfi.FullCfi());
						if (location == null)
						{
							break;
						}

						locationInDocument = location.Page;
						// Disposed by hand, since no using block wraps this location.
						location.Dispose();
						break;
					}
				}
			}

			return locationInDocument;
		}

		#region Epub stuff

		private string GetPageNameFromEpubPage(double page)
		{
			string pageName = string.Empty;
			try
			{
				#region Helper function

				bool IsDoubleAnInteger(double number)
				{
					// A page counts as whole when its fractional part is within a tiny tolerance
					// of zero; only whole pages are cached.
					return Math.Abs(number % 1) <= 4.94e-322;
				}

				#endregion

				string locationInText = string.Empty;
				if (IsDoubleAnInteger(page))
				{
					// Whole pages reuse the cached native text location; fractional positions are
					// fetched every time, so the cache does not grow with them.
					if (_dictionaryPagesToLocationInText.TryGetValue(page, out string text))
					{
						locationInText = text;
					}
					else
					{
						var locationInTextSb = new StringBuilder(1024);
						NativeCommandExecutor.Instance.GetLocationFromPage(this.m_nativeDoc, page, locationInTextSb);
						locationInText = locationInTextSb.ToString();
						this._dictionaryPagesToLocationInText.TryAdd(page, locationInText);
					}
				}
				else
				{
					var locationInTextSb = new StringBuilder(1024);
					NativeCommandExecutor.Instance.GetLocationFromPage(this.m_nativeDoc, page, locationInTextSb);
					locationInText = locationInTextSb.ToString();
				}

				// Drops the first nine characters and the last one before parsing as an EpubCfi; a
				// shorter string throws and the name stays empty.
				locationInText = locationInText.Substring(9, locationInText.Length - 10);

				var index = this.SearchClosestPageMapping(new EpubCfi(locationInText));
				// An empty name list makes index 0 fail here, and the catch turns that into an
				// empty name.
				pageName = this._listEpubPageNames[index].Name;
			}
			catch
			{
				//Nothing to do in this case, pageName is already set above
			}

			return pageName;
		}

		/// <summary>
		/// Binary search over the CFI-sorted list that returns an exact match or else the last
		/// entry before the target; with entries A &lt; B &lt; C and a target between B and C it
		/// returns B's index, and a target before A returns 0.
		/// </summary>
		private int SearchClosestPageMapping(EpubCfi epubCfi)
		{
			int firstIndex = 0;
			int lastIndex = this._listEpubPageNames.Count - 1;
			int backUpbestResult = -1;
			while (firstIndex <= lastIndex)
			{
				int currentIndex = (firstIndex + lastIndex) / 2;
				var epubCfiInCurrentIndex = this._listEpubPageNames[currentIndex].EpubCfi;
				int cfiComparisonResult = epubCfi.compareTo(epubCfiInCurrentIndex);

				if (cfiComparisonResult < 0)
				{
					lastIndex = currentIndex - 1;
				}
				else if (cfiComparisonResult > 0)
				{
					// A target after this entry makes it the best candidate so far, and the search
					// continues to the right.
					backUpbestResult = currentIndex;
					firstIndex = currentIndex + 1;
				}
				else
				{
					return currentIndex;
				}
			}

			return (backUpbestResult == -1) ? 0 : backUpbestResult;
		}

		#endregion

	}
}
