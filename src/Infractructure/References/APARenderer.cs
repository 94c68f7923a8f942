using System;
using System.Collections.Generic;
using System.Linq;

namespace TormeRa.Infractructure.References
{
  /// <summary>
  /// A renderer that outputs text in APA style from a reference object.
  /// 
  /// See http://www.apastyle.org/learn/tutorials/basics-tutorial.aspx
  /// </summary>
  public static class APARenderer
  {
    /// <summary>
    /// Render a reference object in APA style
    /// </summary>
    /// <param name="reference"></param>
    /// <returns></returns>
    public static string RenderReference(Reference reference, List<Author> authors)
    {
      var bookReference = GetReferenceAuthors(authors);
      var bookYear = reference.YearPublished;
      if (!String.IsNullOrEmpty(bookYear))
      {
        bookYear = "(" + bookYear + ").";
      }
      var bookTitle = reference.Title;

      if (!String.IsNullOrEmpty(reference.Subtitle))
      {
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
        bookUrl = String.Format("Retrieved from {0}", bookUrl);
      }

      var referencePieces = new string[4 + 1];

      var hasAuthors = !String.IsNullOrEmpty(bookReference);
      var hasYear = !String.IsNullOrEmpty(bookYear);
      if (!hasAuthors && hasYear)
      {
        referencePieces = new string[3];
        referencePieces[0] = bookTitle;
        referencePieces[1] = bookYear;
        referencePieces[2] = bookUrl;
      }

      if (hasAuthors && !hasYear)
      {
        referencePieces = new string[4];
        referencePieces[0] = bookReference;
        referencePieces[1] = "(n.d.).";
        referencePieces[2] = bookTitle;
        referencePieces[3] = bookUrl;
      }

      if (!hasAuthors && !hasYear)
      {
        referencePieces = new string[3];
        referencePieces[0] = bookTitle;
        referencePieces[1] = "(n.d.).";
        referencePieces[2] = bookUrl;
      }

      if (hasAuthors && hasYear)
      {
        referencePieces = new string[4];
        referencePieces[0] = bookReference;
        referencePieces[1] = bookYear;
        referencePieces[2] = bookTitle;
        referencePieces[3] = bookUrl;
      }

      return String.Join(" ", referencePieces);
    }

    /// <summary>
    /// Converts the list of authors to a string in SURNAME, S. X. format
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
        if (string.IsNullOrEmpty(author.Surname))
        {
          results[i] = author.Name;
        }
        else
        {
          results[i] = author.Surname + ", " + String.Join(". ", author.Initials) + ".";
          if (!String.IsNullOrEmpty(author.Suffix))
          {
            results[i] += (" " + author.Suffix);
          }
        }
      }

      if (results.Length == 0)
      {
        return "";
      }
      if (results.Length == 1)
      {
        return results[0];
      }

      // Add and to the last one

      results[results.Length - 1] = "& " + results[results.Length - 1];

      return String.Join(", ", results);
    }

    /// <summary>
    /// Render a citation for a reference object in APA style
    /// </summary>
    /// <param name="reference"></param>
    /// <returns></returns>
    public static string RenderCitation(Reference reference, List<Author> authors)
    {
      var bookTitle = reference.Title;

      if (!String.IsNullOrEmpty(reference.Subtitle))
      {
        if (String.IsNullOrEmpty(bookTitle) || !bookTitle.EndsWith(reference.Subtitle))
        {
          bookTitle = String.IsNullOrEmpty(bookTitle) ? reference.Subtitle : bookTitle + ": " + reference.Subtitle;
        }
      }

      if (!String.IsNullOrEmpty(bookTitle))
      {
        bookTitle = ApplyItalic(bookTitle);
      }

      var bookYear = reference.YearPublished;
      var inlineList = new List<string>();
      if ((authors == null || authors.Count == 0) && !string.IsNullOrEmpty(bookTitle))
      {
        inlineList.Add(bookTitle);
      }
      else
      {
        if (authors != null && authors.Count > 0)
        {
          inlineList.Add(GetCitationAuthors(authors));
        }
      }

      inlineList.Add(!string.IsNullOrEmpty(bookYear) ? bookYear : "n.d.");

      return "(" + String.Join(", ", inlineList) + ")";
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

      // See http://www.apastyle.org/learn/faqs/include-authors-in-citation.aspx
      // and http://blog.apastyle.org/apastyle/2013/03/a-short-refresher-for-in-text-citations.html#comment-613641642
      // for the differences on how to cite authors. It boils down to:
      //   1-2: All author names
      //   3-5: First author name, et al. after the first reference
      //    6+: First author name, et al. after the first reference

      if (results.Length == 1)
      {
        return results[0];
      }
      if (results.Length == 2)
      {
        return String.Join(" & ", results);
      }
      if (results.Length <= 5)
      {
        var text = results[0];
        for (var i = 1; i < results.Length - 1; ++i)
        {
          text += ", " + results[i];
        }
        text += " & " + results[results.Length - 1];
        return text;
      }

      return results[0] + " " + ApplyItalic("et al.");
    }

    private static string ApplyItalic(string text)
    {
      return String.Format("{0}{1}{2}", Reference.ItalicStartTag, text, Reference.ItalicEndTag);
    }
  }
}
