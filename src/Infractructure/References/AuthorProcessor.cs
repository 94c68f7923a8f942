/*
 * Parses a free-text author field into Author records that the reference renderers format.
 * ProcessAuthors splits the text on slashes. Each part loses its bracketed comments and, if it
 * contains a comma, is read as surname, then given names, then further pieces. Kept titles such as
 * Jr are moved into Suffix and discarded titles such as Dr are removed. Each remaining given-name
 * token is reduced to initials, and a part without a comma becomes a full Name with no surname.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TormeRa.Infractructure.References
{
  /// <summary>
  /// Initials is created in the constructor and cannot be replaced, so it is never null. The
  /// renderers use Surname with Initials and Suffix when Surname is set, and Name otherwise.
  /// </summary>
  public class Author
  {
    public Author()
    {
      Initials = new List<string>();
    }

    public List<string> Initials { get; private set; }
    public string Name { get; set; }
    public string Surname { get; set; }
    public string Suffix { get; set; }
  }

  public class AuthorProcessor
  {
    /// <summary>
    /// Needs a run of non-comma text before the first comma, so a part that begins with a comma,
    /// such as , John, becomes a full name.
    /// </summary>
    private static Regex COMMA_PATTERN = new Regex(@"^[^,]+(?:,\s*[^,]*)+", RegexOptions.Compiled);
    /// <summary>
    /// A capital followed only by lower-case letters, such as John; a token like von matches none
    /// of the name patterns and gives no initial.
    /// </summary>
    private static Regex NAME_PATTERN = new Regex(@"^([A-Z][a-z]+)$", RegexOptions.Compiled);
    private static Regex HYPHENATED_NAME_PATTERN = new Regex(@"^((?:[A-Z][a-z]+-\w+(?:-\w+)*))$", RegexOptions.Compiled);
    /// <summary>
    /// Removes one bracketed span up to the first closing bracket of any kind, for example (ed.);
    /// SURNAMES_PATTERN below is greedy and spans from the first opening bracket to the last
    /// closing one.
    /// </summary>
    private static Regex COMMENT_PATTERN = new Regex(@"([\(\[\{][^\)\]\}]+[\)\]\}])", RegexOptions.Compiled);
    private static Regex SURNAMES_PATTERN = new Regex(@"([\(\[\{].+[\)\]\}])");
    private static Regex INITIAL_PATTERN = new Regex(@"^([A-Z])\.?$", RegexOptions.Compiled);
    /// <summary>
    /// A token made only of capitals, such as JRR, gives one initial per letter; a single capital
    /// is caught earlier by INITIAL_PATTERN.
    /// </summary>
    private static Regex PARCELED_INITIALS_PATTERN = new Regex(@"^([A-Z]+)$", RegexOptions.Compiled);
    private static Regex PARCELED_DOTTED_INITIALS_PATTERN = new Regex(@"^([A-Z](?:\.[A-Z])+\.?)$", RegexOptions.Compiled);

    /// <summary>
    /// Entries are lower-case because matching runs on a lower-cased copy, and multi-word entries
    /// match only as whole phrases.
    /// </summary>
    private static String[] TITLES_TO_REMOVE = new String[]
    {
            "aprn", "fnp", "cne", // nurse
            "phd", "psyd", "edd", "ma", "ms", "md", "rn", "bsn", "mba", "msc", "jd", "msw", "lcsw", "lpc", "ba", "bs", // academic
            "reverend", "rev.", "honorable", "hon", "president", "dr", "dr.", "doctor", "general", "captain", "lieutenant", "master", // USA government
            "mr", "miss", "mrs", "ms", "mx", "mr.", "miss.", "mrs.", "ms.", "mx.", // modern generic
            "sir", "gentleman", // European traditional male
            "sire", "mistress", "madam", "ma'am", "dame", "lord", "lady", // European traditional female, only transient
            "esq", // USA legal
            "excellency", "her honour", "his honour", "the right honourable", "the most honorauble", // UK generic
            "dphil", "professor", "prof", "prof.", "qc", "queen counsel", "kc", "king counsel", "eur ing", // UK academic/legal/professional
            "chancellor", "vice-chancellor", "principal", "president", "master", "warden", "regent", "rector", "provost", "director", "chief executive", // UK academic head
            "fr", "father", "pr", "pastor", "br", "brother", // Catholic clergy
            "colonel", "sergeant", "chief inspector", // military
            "bishop", // Protestant clergy
            "lecturer in", "chair of", // old fashioned academic ways
            "secretary" // USA cabinet
    };

    /// <summary>
    /// Titles found from this list are kept, in their original casing, in Suffix rather than
    /// dropped.
    /// </summary>
    private static String[] TITLES_TO_KEEP = new String[]
    {
            "the pope", "sr", "sr.", "senior", "jr", "jr.", "junior", "the prince of wales"
    };

    public static List<Author> ProcessAuthors(String authorsInlined)
    {
      // Null or empty input gives null rather than an empty list, which the renderers treat as no
      // authors.
      if (String.IsNullOrEmpty(authorsInlined))
      {
        return null;
      }
      var authorStrings = authorsInlined.Split('/');
      var authorsList = new List<Author>(authorStrings.Length);
      foreach (var authorString in authorStrings)
      {
        authorsList.Add(ProcessAuthor(authorString.Trim()));
      }
      return authorsList;
    }

    private static Author ProcessAuthor(string authorString)
    {
      var author = new Author();
      // Comments are stripped before the comma test, so Smith (ed.), John becomes Smith , John and
      // splits into surname and names.
      authorString = COMMENT_PATTERN.Replace(authorString, "");
      if (COMMA_PATTERN.Match(authorString).Success)
      {
        // Assume the author string is of format "Surnames, Names string, Suffix, strange stuff"
        var authorStringPieces = authorString.Split(',');
        if (authorStringPieces.Length >= 1)
        {
          ProcessSurnames(author, authorStringPieces[0].Trim());
        }

        if (authorStringPieces.Length > 1)
        {
          ProcessNames(author, authorStringPieces[1].Trim());
        }

        if (authorStringPieces.Length > 2)
        {
          // Pieces after the second are also read as names, so Smith, John, Jr still puts Jr into
          // Suffix.
          for (int i = 2; i < authorStringPieces.Length; ++i)
          {
            ProcessNames(author, authorStringPieces[i].Trim());
          }
        }
      }
      else
      {
        // Everything else is currently a full name
        author.Name = authorString;
      }
      return author;
    }

    private static void ProcessSurnames(Author author, string firstPart)
    {
      // Check if there are multiple compound surnames
      var firstPiecesCompound = firstPart.Split(new[] { ' ' }, 2);
      // Only the text after the first space is cleaned of titles and brackets, so in Smith Jr the
      // Jr moves to Suffix while the first word is kept unchanged.
      if (firstPiecesCompound.Length > 1)
      {
        // strip of any suffix before removing titles
        var titlesPair = ExtractTitles(firstPiecesCompound[1]);
        var titlesFound = titlesPair.Value;
        firstPiecesCompound[1] = RemoveTitles(titlesPair.Key);
        if (titlesFound.Any())
        {
          author.Suffix += (string.IsNullOrEmpty(author.Suffix) ? "" : " ") + string.Join(" ", titlesFound);
        }
        firstPiecesCompound[1] = SURNAMES_PATTERN.Replace(firstPiecesCompound[1], "").Trim();
      }
      author.Surname = String.Join(" ", firstPiecesCompound);
    }

    private static void ProcessNames(Author author, string secondPart)
    {
      // strip of any suffix before removing titles
      var titlesPair = ExtractTitles(secondPart);
      var titlesFound = titlesPair.Value;
      secondPart = titlesPair.Key;
      secondPart = RemoveTitles(secondPart);
      if (titlesFound.Any())
      {
        // Suffix may already hold titles from the surname or an earlier piece, so new ones are
        // added after a space.
        author.Suffix += (string.IsNullOrEmpty(author.Suffix) ? "" : " ") + string.Join(" ", titlesFound);
      }

      // Splitting on single spaces can leave empty tokens, which match nothing and are skipped.
      // The checks run in order: John gives J, Jean-Paul gives J-P, J. gives J, and both JRR and
      // J.R.R. give J, R, R.
      var names = secondPart.Split(' ');
      foreach (var name in names)
      {
        var hNameMatch = HYPHENATED_NAME_PATTERN.Match(name);
        var nameMatch = NAME_PATTERN.Match(name);
        var initialMatch = INITIAL_PATTERN.Match(name);
        var parceledInitialsMatch = PARCELED_INITIALS_PATTERN.Match(name);
        var parceledDottedInitialsMatch =
          PARCELED_DOTTED_INITIALS_PATTERN.Match(name);
        if (nameMatch.Success)
        {
          author.Initials.Add(name.Substring(0, 1));
        }
        else if (hNameMatch.Success)
        {
          author.Initials.Add(ProcessHyphenated(name));
        }
        else if (initialMatch.Success)
        {
          author.Initials.Add(initialMatch.Groups[1].Value);
        }
        else if (parceledInitialsMatch.Success)
        {
          for (var i = 0; i < name.Length; ++i)
          {
            author.Initials.Add(name.Substring(i, 1));
          }
        }
        else if (parceledDottedInitialsMatch.Success)
        {
          // final dot
          for (var i = 0; i < name.Length; i += 2)
          {
            author.Initials.Add(name.Substring(i, 1));
          }
        }
      }
    }

    private static string RemoveTitles(string fullname)
    {
      var fullnameBuilder = new StringBuilder(fullname);
      var lowerName = fullname.ToLower();
      foreach (var title in TITLES_TO_REMOVE)
      {
        if ((" " + lowerName + " ").Contains(" " + title + " "))
        {
          // the title standing as a word of its own, not the same letters inside an earlier word
          var titleIndex = (" " + lowerName + " ").IndexOf(" " + title + " ", StringComparison.Ordinal);
          var removeStart = titleIndex + title.Length;
          if (titleIndex == 0 || fullnameBuilder[titleIndex - 1] == ' ')
          {
            if (removeStart == fullnameBuilder.Length || fullnameBuilder[removeStart] == ' ')
            {
              // remove additional space if needed
              if (removeStart != fullnameBuilder.Length)
              {
                // The trailing space is removed before the title so that titleIndex still points
                // at the title: Dr John becomes DrJohn, then John.
                fullnameBuilder.Remove(removeStart, 1);
              }
              fullnameBuilder.Remove(titleIndex, removeStart - titleIndex);
              // The lower-case copy is rebuilt after each removal so that later searches use
              // indices matching the shortened builder. Each list entry removes at most its first
              // occurrence.
              lowerName = fullnameBuilder.ToString().ToLower();
            }
          }
        }
      }
      return fullnameBuilder.ToString();
    }

    /// <summary>
    /// Works like RemoveTitles over TITLES_TO_KEEP, but returns the remaining name as Key and the
    /// titles, as written, as Value; for John Jr, Value holds Jr.
    /// </summary>
    private static KeyValuePair<string, List<string>> ExtractTitles(string fullname)
    {
      var fullnameBuilder = new StringBuilder(fullname);
      var lowerName = fullname.ToLower();
      var titlesFound = new List<string>();
      foreach (var title in TITLES_TO_KEEP)
      {
        if ((" " + lowerName + " ").Contains(" " + title + " "))
        {
          // the title standing as a word of its own, not the same letters inside an earlier word
          var titleIndex = (" " + lowerName + " ").IndexOf(" " + title + " ", StringComparison.Ordinal);
          var removeStart = titleIndex + title.Length;
          if (titleIndex == 0 || fullnameBuilder[titleIndex - 1] == ' ')
          {
            if (removeStart == fullnameBuilder.Length || fullnameBuilder[removeStart] == ' ')
            {
              var titleFound = fullnameBuilder.ToString().Substring(titleIndex, removeStart - titleIndex);
              titlesFound.Add(titleFound);

              // remove additional space if needed
              if (removeStart != fullnameBuilder.Length)
              {
                fullnameBuilder.Remove(removeStart, 1);
              }
              fullnameBuilder.Remove(titleIndex, removeStart - titleIndex);
              lowerName = fullnameBuilder.ToString().ToLower();
            }
          }
        }
      }

      return new KeyValuePair<string, List<string>>(fullnameBuilder.ToString(), titlesFound);
    }

    /// <summary>
    /// Keeps the first letter of each hyphen-separated part and the hyphens between them, so
    /// Jean-Paul becomes J-P and Anne-Marie-Louise becomes A-M-L.
    /// </summary>
    private static string ProcessHyphenated(string name)
    {
      var nameBuilder = new StringBuilder(name);
      var startFrom = 1;
      var next = nameBuilder.ToString().IndexOf("-", StringComparison.Ordinal);
      while (next != -1)
      {
        // Deletes the rest of the current part, leaving its first letter right before the hyphen;
        // startFrom then moves past that hyphen and the next part's first letter.
        nameBuilder.Remove(startFrom, next - startFrom);
        startFrom += 2;
        next = nameBuilder.ToString().IndexOf("-", startFrom, StringComparison.Ordinal);
      }
      nameBuilder.Remove(startFrom, nameBuilder.Length - startFrom);
      return nameBuilder.ToString();
    }
  }
}
