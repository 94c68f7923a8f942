/*
 * Formats a Reference and its parsed authors as Harvard-style text. RenderReference builds a
 * bibliography entry from authors, year, italic title, URL and access date, choosing one of four
 * layouts by whether authors and a year are present. RenderCitation builds the short in-text form
 * from surnames or the title, plus the year. Both combine title and subtitle the same way, and
 * both write n.d. for a missing year.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace TormeRa.Infractructure.References
{
  /// <summary>
  /// A renderer that outputs text in Harvard style from a reference object.
  /// </summary>
  public static class HarvardRenderer
  {
    /// <summary>
    /// Render a reference object in Harvard style
    /// </summary>
    /// <param name="reference"></param>
    /// <returns></returns>
    public static string RenderReference(Reference reference, List<Author> authors)
    {
      var bookReference = GetReferenceAuthors(authors);
      var bookYear = reference.YearPublished;
      if (!string.IsNullOrEmpty(bookYear))
      {
        // Unlike the title, the year gets no trailing period here: 2010 becomes (2010).
        bookYear = "(" + bookYear + ")";
      }
      var bookTitle = reference.Title;

      if (!String.IsNullOrEmpty(reference.Subtitle))
      {
        // The subtitle is appended only if the title does not already end with it: Foo with Bar
        // gives Foo: Bar, Foo: Bar stays as it is, and an empty title gives Bar.
        if (String.IsNullOrEmpty(bookTitle) || !bookTitle.EndsWith(reference.Subtitle))
        {
          bookTitle = String.IsNullOrEmpty(bookTitle) ? reference.Subtitle : bookTitle + ": " + reference.Subtitle;
        }
      }

      if (!String.IsNullOrEmpty(bookTitle))
      {
        bookTitle = ApplyItalic(bookTitle) + ".";
      }
      var bookUrl = reference.Url;
      if (!String.IsNullOrEmpty(bookUrl))
      {
        bookUrl = String.Format("Available at: {0}", bookUrl);
      }

      var converter = new Converters.DateToReferenceHarvardDescriptionConverter();

      // The converter formats the access date under the en-GB culture; an empty result drops the
      // Accessed piece.
      var bookAccessed = (string)converter.Convert(reference.DateAccessed, null, null, new CultureInfo("en-GB"));
      if (!string.IsNullOrEmpty(bookAccessed))
      {
        bookAccessed = string.Format("(Accessed: {0}).", bookAccessed);
      }

      var referencePieces = new string[4 + 1];

      var hasAuthors = !string.IsNullOrEmpty(bookReference);
      var hasYear = !string.IsNullOrEmpty(bookYear);
      // The four conditions exclude each other and cover every case, so exactly one layout
      // replaces the placeholder array. Null pieces, such as a missing URL, are joined as empty
      // strings.
      if (!hasAuthors && hasYear)
      {
        referencePieces = new string[4];
        referencePieces[0] = bookTitle;
        referencePieces[1] = bookYear;
        referencePieces[2] = bookUrl;
        referencePieces[3] = bookAccessed;
      }

      if (hasAuthors && !hasYear)
      {
        referencePieces = new string[5];
        referencePieces[0] = bookReference;
        referencePieces[1] = "(n.d.)";
        referencePieces[2] = bookTitle;
        referencePieces[3] = bookUrl;
        referencePieces[4] = bookAccessed;
      }

      if (!hasAuthors && !hasYear)
      {
        referencePieces = new string[4];
        referencePieces[0] = bookTitle;
        referencePieces[1] = "(n.d.)";
        referencePieces[2] = bookUrl;
        referencePieces[3] = bookAccessed;
      }

      // With author Smith, J. and year 2010, the entry reads Smith, J. (2010), then the italic
      // title with a period, then Available at: and the URL, then (Accessed: date).
      if (hasAuthors && hasYear)
      {
        referencePieces = new string[5];
        referencePieces[0] = bookReference;
        referencePieces[1] = bookYear;
        referencePieces[2] = bookTitle;
        referencePieces[3] = bookUrl;
        referencePieces[4] = bookAccessed;
      }

      return string.Join(" ", referencePieces);
    }

    /// <summary>
    /// Converts the list of authors to a string in SURNAME, S.X. format
    /// </summary>
    /// <param name="authorsList"></param>
    /// <returns></returns>
    private static string GetReferenceAuthors(IReadOnlyList<Author> authorsList)
    {
      if (authorsList == null)
      {
        return null;
      }
      var results = new string[authorsList.Count];

      // Render each author one by one

      for (var i = 0; i < authorsList.Count; ++i)
      {
        var author = authorsList[i];
        if (String.IsNullOrEmpty(author.Surname))
        {
          results[i] = author.Name;
        }
        else
        {
          // Initials are joined without spaces, so Smith with J and R gives Smith, J.R., followed
          // by any Suffix such as Jr.
          results[i] = author.Surname + ", " + string.Join(".", author.Initials) + ".";
          if (!String.IsNullOrEmpty(author.Suffix))
          {
            results[i] += (" " + author.Suffix);
          }
        }
      }

      // An empty list gives an empty string and a null list gives null; RenderReference counts
      // both as no authors.
      if (results.Length == 0)
      {
        return "";
      }
      if (results.Length == 1)
      {
        return results[0];
      }

      // Add and to the last one

      var listString = new List<string>(results.Length - 1);
      // All authors but the last are comma-separated and the last follows and, so three authors
      // give A, B and C.
      for (var i = 0; i < results.Length - 1; ++i)
      {
        listString.Add(results[i]);
      }
      return string.Join(", ", listString) +
             " and " + results[results.Length - 1];
    }

    /// <summary>
    /// Render a citation for a reference object in Harvard style
    /// </summary>
    /// <param name="reference"></param>
    /// <returns></returns>
    public static string RenderCitation(Reference reference, List<Author> authors)
    {
      var bookYear = reference.YearPublished;
      var bookTitle = reference.Title;

      var subtitle = reference.Subtitle;
      if (!string.IsNullOrEmpty(subtitle))
      {
        if (string.IsNullOrEmpty(bookTitle) || !bookTitle.EndsWith(subtitle))
        {
          bookTitle = string.IsNullOrEmpty(bookTitle) ? subtitle : bookTitle + ": " + subtitle;
        }
      }

      // The wrapped title is computed even when empty, but it is used only when there are no
      // authors and the title is non-empty.
      var withItalic = ApplyItalic(bookTitle);

      var inlineList = new List<string>();
      if ((authors == null || authors.Count == 0) && !String.IsNullOrEmpty(bookTitle))
      {
        inlineList.Add(withItalic);
      }
      else
      {
        if (authors != null && authors.Count > 0)
        {
          inlineList.Add(GetCitationAuthors(authors));
        }
      }

      // With neither authors nor a title, only the year remains, giving (2010) or (n.d.).
      inlineList.Add(!string.IsNullOrEmpty(bookYear) ? bookYear : "n.d.");

      return "(" + string.Join(", ", inlineList) + ")";
    }

    /// <summary>
    /// Converts the list of authors to a citation string of surnames
    /// </summary>
    /// <param name="authorsList"></param>
    /// <returns></returns>
    private static string GetCitationAuthors(IReadOnlyList<Author> authorsList)
    {
      if (authorsList == null)
      {
        return null;
      }
      var results = new string[authorsList.Count];

      // Render each author one by one

      for (var i = 0; i < authorsList.Count; ++i)
      {
        var author = authorsList[i];
        if (string.IsNullOrEmpty(author.Surname))
        {
          results[i] = author.Name;
        }
        else
        {
          results[i] = author.Surname;
        }
      }

      // One to three authors are all named. Four or more give the first surname with an italic et
      // al., so Smith, Doe, Lee and Kim in 2010 cite as (Smith <i>et al.</i>, 2010).
      if (results.Length == 1)
      {
        return results[0];
      }
      else if (results.Length == 2)
      {
        return results[0] + " and " + results[1];
      }
      else if (results.Length == 3)
      {
        return results[0] + ", " + results[1] + " and " + results[2];
      }
      else
      {
        return results[0] + " <i>et al.</i>";
      }
    }

    private static string ApplyItalic(string referenceTitle)
    {
      return string.Format("{0}{1}{2}", Reference.ItalicStartTag, referenceTitle, Reference.ItalicEndTag);
    }
  }
}
