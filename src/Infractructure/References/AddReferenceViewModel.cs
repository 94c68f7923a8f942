/*
 * Backs a dialog that turns a selected annotation into a citable reference. Initialize pulls
 * author, year, title, subtitle and id from the book being read, fills the editable fields and
 * renders reference and citation text with the APA or Harvard renderer chosen by ReferenceStyle.
 * Changing the style renders again. Save stores the page, locations and current output text on the
 * last rendered Reference, hands it to the references service, remembers the style and raises
 * CloseRequest, which Cancel also raises.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Input;
using TormeRa.DocumentDescription;
using TormeRa.Interop;
using TormeRa.Settings;
using TormeRa.ViewModels;

namespace TormeRa.Infractructure.References
{
  public class AddReferenceViewModel : ViewModelBase
  {
    private string _title;
    
    private readonly Annotation _selection;
    private readonly ReaderViewModel _readerViewModel;

    private Lanvovex.LanvovexBook _lanvovexBook;
    private ReferenceStyle _referenceStyle;
    private string _authors;
    private string _yearPublished;
    private string _bookTitle;
    private string _bookSubtitle;
    private string _url;
    private DateTime _dateAccessed;
    private string _excerpt;
    private string _referenceOutput;
    private string _citationOutput;
    /// <summary>
    /// Replaced on every render and null until the first one, so SaveCommand relies on Initialize
    /// having run.
    /// </summary>
    private Reference _reference;
    private RelayCommand _saveCommand;
    private RelayCommand _cancelCommand;

    public event EventHandler CloseRequest;

    public AddReferenceViewModel(ReaderViewModel readerViewModel, Annotation annotation)
      : base(null)
    {
      _readerViewModel = readerViewModel;
      _selection = annotation;
    }

    public string Title
    {
      get { return _title; }
      set { SetProperty(ref _title, value); }
    }

    public ReferenceStyle ReferenceStyle
    {
      get { return _referenceStyle; }
      set
      {
        // Rendering and the IsHarvardStyle notice happen only when the value really changes,
        // because SetProperty returns false for an equal value.
        if (SetProperty(ref _referenceStyle, value))
        {
          RenderReferenceAndCitation();
          NotifyPropertyChanged("IsHarvardStyle");
        }
      }
    }

    /// <summary>
    /// Computed from ReferenceStyle with no field of its own, so the ReferenceStyle setter raises
    /// its change notice by name.
    /// </summary>
    public bool IsHarvardStyle
    {
      get { return ReferenceStyle == ReferenceStyle.Harvard; }
    }

    public string[] ReferenceStyles
    {
      get
      {
        var results = new List<string>
                    {
                        Pages.App.GetString("ReferenceStyle_APA"),
                        Pages.App.GetString("ReferenceStyle_Harvard"),
                    };
        return results.ToArray();
      }
    }

    public string Authors
    {
      get { return _authors; }
      set { SetProperty(ref _authors, value); }
    }

    public string YearPublished
    {
      get { return _yearPublished; }
      set { SetProperty(ref _yearPublished, value); }
    }

    /// <summary>
    /// Joins the stored title to the subtitle unless the title already ends with it. Title Foo with
    /// subtitle Bar gives Foo: Bar, the title Foo: Bar stays as it is, and an empty title gives
    /// just Bar.
    /// </summary>
    public string BookTitle
    {
      get
      {
        var result = _bookTitle;
        if (!string.IsNullOrEmpty(_bookSubtitle))
        {
          if (string.IsNullOrEmpty(result) || !result.EndsWith(_bookSubtitle))
          {
            result = string.IsNullOrEmpty(result) ? _bookSubtitle : result + ": " + _bookSubtitle;
          }
        }
        return result;
      }
      set { SetProperty(ref _bookTitle, value); }
    }

    public string Url
    {
      get { return _url; }
      set { SetProperty(ref _url, value); }
    }

    public DateTime DateAccessed
    {
      get { return _dateAccessed; }
      set { SetProperty(ref _dateAccessed, value); }
    }

    public string Excerpt
    {
      get { return _excerpt; }
      set { SetProperty(ref _excerpt, value); }
    }

    public string ReferenceOutput
    {
      get { return _referenceOutput; }
      set { SetProperty(ref _referenceOutput, value); }
    }

    public string CitationOutput
    {
      get { return _citationOutput; }
      set { SetProperty(ref _citationOutput, value); }
    }

    public ICommand SaveCommand
    {
      // Each command is created on first read and then reused.
      get { return _saveCommand ?? (_saveCommand = new RelayCommand(SaveCommandBehaviour)); }
    }

    public ICommand CancelCommand
    {
      get { return _cancelCommand ?? (_cancelCommand = new RelayCommand(CancelCommandBehaviour)); }
    }

    public void Initialize()
    {
      // _lanvovexBook must be set before ReferenceStyle is assigned below, because a style change
      // renders at once and reads the book id.
      var item = _readerViewModel.Locator.LibraryViewModel.NowReadingItem;
      _lanvovexBook = item.LanvovexBook;

      Authors = _lanvovexBook.creator;
      YearPublished = _lanvovexBook.year;
      BookTitle = _lanvovexBook.title;
      // Written straight into the field, so no change notice fires; from here on the BookTitle
      // getter includes it.
      _bookSubtitle = _lanvovexBook.subtitle;
      Excerpt = _selection.Excerpt;
      DateAccessed = DateTime.UtcNow;
      SetUrl();

      // If the saved style equals the current one, no render happens here, so the explicit render
      // at the end makes sure the outputs get filled.
      ReferenceStyle = PersistentSettings.Instance.ReferenceStyle;

      ReferenceOutput = string.Empty;
      CitationOutput = string.Empty;
      RenderReferenceAndCitation();
    }

    private async void SaveCommandBehaviour()
    {
      // Parsed with the invariant culture, so text such as 12.5 reads the same in any locale; text
      // that is not a number throws.
      var pageNumber = double.Parse(_selection.Page, CultureInfo.InvariantCulture);
      var start = _selection.Start;
      var end = _selection.End;
      var location = _readerViewModel.Document.GetLocationFromBookmark(start);
      var pageName = _readerViewModel.DocumentPageManager.GetPageNameFromLocation(location);

      _reference.SetLocations(pageNumber, pageName, start, end);
      _reference.SetOutputs(ReferenceOutput, CitationOutput);

      // The style is saved and the dialog closed only after the reference has been added.
      await _readerViewModel.ReferencesService.AddReference(_reference);
      PersistentSettings.Instance.ReferenceStyle = ReferenceStyle;
      CloseRequest?.Invoke(this, EventArgs.Empty);
    }

    private void CancelCommandBehaviour()
    {
      CloseRequest?.Invoke(this, EventArgs.Empty);
    }

    private void SetUrl()
    {
      Url = String.Format("https://{0}/read/{1}",
         Pages.App.LanvovexHost,
         _lanvovexBook.id);
    }

    private void RenderReferenceAndCitation()
    {
      // Builds a fresh Reference from the current field values, then parses the free-text Authors,
      // where authors are separated by slashes, into Author records for the renderers.
      _reference = new Reference(_lanvovexBook.id, ReferenceStyle, Authors, YearPublished, BookTitle, _bookSubtitle, Excerpt, DateAccessed, Url);

      var authorsList = AuthorProcessor.ProcessAuthors(Authors);
      _reference.HaveAuthors = authorsList != null && authorsList.Any();

      switch (ReferenceStyle)
      {
        case ReferenceStyle.APA:
          ReferenceOutput = APARenderer.RenderReference(_reference, authorsList);
          CitationOutput = APARenderer.RenderCitation(_reference, authorsList);
          break;
        case ReferenceStyle.Harvard:
          ReferenceOutput = HarvardRenderer.RenderReference(_reference, authorsList);
          CitationOutput = HarvardRenderer.RenderCitation(_reference, authorsList);
          break;
        // For any other style, the previous output text is left as it was.
        default:
          break;
      }
    }
  }
}
