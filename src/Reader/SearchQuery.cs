/*
 * Runs a text search over one document in batches of at most 25 hits and keeps every hit found so
 * far, so a caller can list results, jump to one and highlight it. The constructor sets the search
 * range to the whole book. Each FindMoreHits call asks the document for the next match inside that
 * range, stores it, then moves the range's start to the match's end, so repeated calls continue
 * where the last one stopped until no match remains. HighlightResult and LowlightCurrentResult
 * share one index of the highlighted hit, with -1 meaning none, so at most one hit is highlighted
 * at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using TormeRa.DocumentDescription;
using TormeRa.Infractructure;
using TormeRa.Interop;
using TormeRa.Pages;
using System.Windows.Controls;

namespace TormeRa.Reader
{
  /// <summary>
  /// Manages the search process and stores results.
  /// The restrictions of the native side (hard to move the search cursor, hard to detect the same hit).
  /// We get around them by searching in chunks of 25 hits.
  /// </summary>
  public class SearchQuery : IDisposable
  {
      NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

      /// <summary>
      /// Upper bound on the hits gathered by one FindMoreHits call; a call that reaches it returns
      /// with WasBookFullySearched still false.
      /// </summary>
      private const int c_hitChunkSize = 25;

      private readonly string m_searchQuery;

      private readonly Document m_doc;
      private readonly List<SearchHit> m_searchHits;
      /// <summary>
      /// Optional book id; when it is null, FindMoreHits records no search event.
      /// </summary>
      private Nullable<int> m_lanvovexBookId;
      /// <summary>
      /// Index into m_searchHits of the highlighted hit, or -1 when none is highlighted.
      /// </summary>
      private int m_currentHighlightedResult;
      /// <summary>
      /// Remaining part of the book to search; its beginning moves past each hit so the same match
      /// is not found twice.
      /// </summary>
      private Interop.Range m_currentSearchRange;
      private bool m_wasBookFullySearched;

    public SearchResultContent[] Results
    {
      get
      {
        // Keeps the order of the stored hits, so result index i matches the index used by
        // GetResultLocation and HighlightResult.
        return m_searchHits.Select(h => h.GenerateContent()).ToArray();
      }
    }

    public bool NoHits
    {
      get
      {
        return m_searchHits.Count <= 0;
      }
    }

    public bool WasBookFullySearched
    {
      get
      {
        return m_wasBookFullySearched;
      }
    }

    public SearchQuery(string searchQuery, Document doc, Nullable<int> lanvovexBookId)
    {
        log.Debug("SearchQuery - '{0}'", searchQuery);
        
        m_lanvovexBookId = lanvovexBookId;
      m_searchQuery = searchQuery;
      
      m_doc = doc;
      m_searchHits = new List<SearchHit>();
      
      m_currentSearchRange = m_doc.GetFullBookRange();
      
      m_wasBookFullySearched = false;
      m_currentHighlightedResult = -1;
    }

    /// <summary>
    /// Each pass finds the next match from the current range start. A null result marks the book as
    /// fully searched and returns at once, so the analytics event below is only sent for a batch
    /// that filled all 25 slots.
    /// </summary>
    public void FindMoreHits()
    {
        var timeStart = DateTime.UtcNow;

      for (int i = 0; i < c_hitChunkSize; i++)
      {
        Interop.Range foundRange = m_doc.FindText(m_currentSearchRange.Beginning, m_currentSearchRange.End, m_searchQuery);
        if (foundRange == null)
        {
            m_wasBookFullySearched = true;
            return;
        }

        // A hit that fails to build is logged and dropped, but the range still advances past it,
        // so the search moves on rather than finding the same match again.
        try
        {
            m_searchHits.Add(new SearchHit(foundRange, m_doc));
        }
        catch (Exception ex)
        {
            log.Error(ex, "Exception while trying to create a new SearchHit object.");
        }

        // Example: a match ending at location X makes the next FindText start at X, so a match
        // that overlaps this one and begins before X is not reported.
        m_currentSearchRange.ResetBeginning(new Interop.Location(foundRange.End));
        
      }

      if(m_lanvovexBookId.HasValue)
      {
          var timeEnd = DateTime.UtcNow;
          // Reports the time spent on this batch and the total number of hits collected so far,
          // not only this batch's count.
          App.LanvovexAnalytics.AddSearchEvent(m_lanvovexBookId.Value, timeEnd - timeStart, m_searchQuery, m_searchHits.Count);
      }

      return;
    }

    /// <summary>
    /// Throws ArgumentOutOfRangeException when i is not a valid index into the hits found so far.
    /// </summary>
    public Interop.Location GetResultLocation(int i)
    {
      return m_searchHits[i].Range.Beginning;
    }

    public void HighlightResult(int i)
    {
      // Removes the previous highlight first, so switching results never leaves two hits
      // highlighted.
      LowlightCurrentResult();
      m_currentHighlightedResult = i;
      m_searchHits[m_currentHighlightedResult].Range.HighlightType = HighlightType.Selection;

      m_doc.HighlightRange(m_searchHits[m_currentHighlightedResult].Range, HighlightColorUtility.LanvovexHighlightYellowColor);
    }

    public void LowlightCurrentResult()
    {
      if(m_currentHighlightedResult >= 0)
      {
        m_doc.RemoveHighlight(m_searchHits[m_currentHighlightedResult].Range);
        m_currentHighlightedResult = -1;
      }
    }


    public void Dispose()
    {
        
    }
  }

  /// <summary>
  /// Encapulates the text and location of some search result.
  /// </summary>
  public class SearchResultContent
  {
      private readonly TextBlock m_textBlock;
      private readonly Interop.Location m_location;

      /// <summary>
      /// TextBlock object holding the text for the display and search results.
      /// </summary>
      public TextBlock FormattedSearchText
      {
          get
          {
              return m_textBlock;
          }
      }

      /// <summary>
      /// Location of the search result.
      /// </summary>
      public Interop.Location Location
      {
          get
          {
              return m_location;
          }
      }

      /// <summary>
      /// Constructor.
      /// </summary>
      /// <param name="textBlock">TextBlock object holding the text for the display and search results.</param>
      /// <param name="location">Location of the search result.</param>
      public SearchResultContent(TextBlock textBlock, Interop.Location location)
      {
          m_textBlock = textBlock;
          m_location = location;
      }
  }
}
