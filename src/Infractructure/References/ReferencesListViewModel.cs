/*
 * Shows the references that belong to one book and keeps that list in step with the shared list
 * held by the reader's ReferencesService. Load sets the book filter, subscribes to the service's
 * CollectionChanged event and rebuilds the list. After that, every add, remove or reset in the
 * service flows through ReferencesOnCollectionChanged into the sorted References collection of
 * ReferenceViewModel items. The copy and delete commands work either on one item or on every item
 * whose IsSelected is true. Deletes go only to the service, and the list updates itself when the
 * resulting change event arrives. Unload removes the subscription and turns selection mode off.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Windows;
using TormeRa.Lanvovex;
using TormeRa.Pages;
using TormeRa.Utilities;
using TormeRa.ViewModels;

namespace TormeRa.Infractructure.References
{
    public class ReferencesListViewModel : ViewModelBase
    {
        #region PRIVATE FIELDS

        /// <summary>
        /// Supplies the ReferencesService that every load, refresh and delete goes through; it is
        /// fixed at construction.
        /// </summary>
        private readonly ReaderViewModel _readerViewModel;
        /// <summary>
        /// Book used by IsValidCurrentFilter; while it is null, every reference in the service
        /// passes the filter.
        /// </summary>
        private LanvovexBook _lanvovexBook;
        private ReferenceViewModel _currentReferenceViewModel;
        private bool _areReferencesMultiSelected;
        private bool _isSelectionModeEnabled;
        private bool _areExcerptsSelected;
        private bool _areCitationsSelected;
        private bool _areReferencesSelected;
        private RelayCommand<ReferenceViewModel> _copyToClipboardSingleCommand;
        private RelayCommand<ReferenceViewModel> _deleteSingleCommand;
        private RelayCommand _copyToClipboardSelectedCommand;
        private RelayCommand _deleteSelectedCommand;

        #endregion

        #region CONSTRUCTORS

        public ReferencesListViewModel(ReaderViewModel readerViewModel)
        {
            _readerViewModel = readerViewModel;
            // The collection is given ReferenceViewModelComparer as its comparison, so
            // ReferenceViewModel.Compare decides how the items are arranged.
            References = new OrderedObservableCollection<ReferenceViewModel>(ReferenceViewModelComparer);
        }

        #endregion

        #region PUBLIC PROPERTIES

        public OrderedObservableCollection<ReferenceViewModel> References { get; private set; }

        public ReferenceViewModel CurrentReferenceViewModel
        {
            get { return _currentReferenceViewModel; }
            set { SetProperty(ref _currentReferenceViewModel, value, "CurrentReferenceViewModel"); }
        }

        /// <summary>
        /// Acts as a select-all switch: a real change of value copies the new value into IsSelected
        /// on every item currently in the list.
        /// </summary>
        public bool AreReferencesMultiSelected
        {
            get { return _areReferencesMultiSelected; }
            set
            {
                // SetProperty returning true gates the loop, so setting the same value again
                // leaves per-item selections that were changed by hand untouched.
                if (SetProperty(ref _areReferencesMultiSelected, value, "AreReferencesMultiSelected"))
                {
                    foreach (ReferenceViewModel referenceViewModel in References)
                    {
                        referenceViewModel.IsSelected = _areReferencesMultiSelected;
                    }
                }
            }
        }

        /// <summary>
        /// Turning selection mode on or off shows or hides the selection control of every current
        /// item through IsSelectedVisible.
        /// </summary>
        public bool IsSelectionModeEnabled
        {
            get { return _isSelectionModeEnabled; }
            set
            {
                if (SetProperty(ref _isSelectionModeEnabled, value, "IsSelectionModeEnabled"))
                {
                    IsSelectionModeEnabled = _isSelectionModeEnabled;
                    foreach (ReferenceViewModel referenceViewModel in References)
                    {
                        referenceViewModel.IsSelectedVisible = _isSelectionModeEnabled;
                    }
                }
            }
        }

        /// <summary>
        /// Computed on each read, so it raises no change notice by itself; the code that alters
        /// References calls NotifyPropertyChanged("HasReferences") after it does so.
        /// </summary>
        public bool HasReferences {
            get { return References != null && References.Any(); }
        }

        public bool AreExcerptsSelected
        {
            get { return _areExcerptsSelected; }
            set { SetProperty(ref _areExcerptsSelected, value, "AreExcerptsSelected"); }
        }

        public bool AreCitationsSelected
        {
            get { return _areCitationsSelected; }
            set { SetProperty(ref _areCitationsSelected, value, "AreCitationsSelected"); }
        }

        public bool AreReferencesSelected
        {
            get { return _areReferencesSelected; }
            set { SetProperty(ref _areReferencesSelected, value, "AreReferencesSelected"); }
        }

        #endregion

        #region PUBLIC COMMANDS

        public System.Windows.Input.ICommand CopyToClipboardSingleCommand
        {
            get { return _copyToClipboardSingleCommand ?? (_copyToClipboardSingleCommand = new RelayCommand<ReferenceViewModel>(CopyToClipboardSingleCommandBehaviour)); }
        }

        public System.Windows.Input.ICommand DeleteSingleCommand
        {
            get { return _deleteSingleCommand ?? (_deleteSingleCommand = new RelayCommand<ReferenceViewModel>(DeleteSingleCommandBehaviour)); }
        }

        public System.Windows.Input.ICommand CopyToClipboardSelectedCommand
        {
            get { return _copyToClipboardSelectedCommand ?? (_copyToClipboardSelectedCommand = new RelayCommand(CopyToClipboardSelectedCommandBehaviour)); }
        }

        public System.Windows.Input.ICommand DeleteSelectedCommand
        {
            get { return _deleteSelectedCommand ?? (_deleteSelectedCommand = new RelayCommand(DeleteSelectedCommandBehaviour)); }
        }

        #endregion

        #region PUBLIC METHODS

        /// <summary>
        /// Each Load adds one handler to the service's collection, so it must be paired with Unload
        /// before the next Load, or each change would be handled once per extra subscription.
        /// </summary>
        public void Load(LanvovexBook lanvovexBook)
        {
            _readerViewModel.ReferencesService.References.CollectionChanged += ReferencesOnCollectionChanged;
            _lanvovexBook = lanvovexBook;
            // The filter is stored before the rebuild, because RefreshReferences and the change
            // handler both read _lanvovexBook.
            References.Clear();
            RefreshReferences();
        }

        /// <summary>
        /// Resetting selection mode here means the next Load starts with hidden, unselected items.
        /// </summary>
        public void Unload()
        {
            _readerViewModel.ReferencesService.References.CollectionChanged -= ReferencesOnCollectionChanged;
            IsSelectionModeEnabled = false;
            AreReferencesMultiSelected = false;
        }

        /// <summary>
        /// Returns true when at least one item is selected; when none is, it shows the no-selection
        /// message and returns false, the same check CopyToClipboardSelectedCommandBehaviour makes
        /// before it copies.
        /// </summary>
        public bool CheckCopyToClipboardSelectedReferences()
        {
            bool haveSelectedReferences = References.Any(referenceViewModel => referenceViewModel.IsSelected);

            if (!haveSelectedReferences)
            {
                App.DisplaySimpleMessage("ReferencesList_NoSelectedReferencesToCopyTitle", "ReferencesList_NoSelectedReferencesToCopyMessage");
            }
            return haveSelectedReferences;
        }

        #endregion

        #region PRIVATE METHODS

        /// <summary>
        /// Copies one item with excerpts, citations and references all included, ignoring the three
        /// AreXSelected flags, in both HTML and plain-text form.
        /// </summary>
        private static void CopyToClipboardSingleCommandBehaviour(ReferenceViewModel referenceViewModel)
        {
            string htmlContent = referenceViewModel.GetClipboardHtmlContent(ReferenceClipboardOptions.Excerts | ReferenceClipboardOptions.Citations | ReferenceClipboardOptions.References);
            string textContent = referenceViewModel.GetClipboardTextContent(ReferenceClipboardOptions.Excerts | ReferenceClipboardOptions.Citations | ReferenceClipboardOptions.References);
            Utilities.ClipboardHelper.CopyToClipboard(htmlContent, textContent);
        }

        /// <summary>
        /// Runs only after the user confirms. The item is not removed here: the service's Remove
        /// event does that through ReferencesOnCollectionChanged.
        /// </summary>
        private async void DeleteSingleCommandBehaviour(ReferenceViewModel referenceViewModel)
        {
            if (App.DisplaySimpleQuestion("ReferencesList_AskDeleteReferenceTitle", "ReferencesList_AskDeleteReferenceMessage"))
            {
                await _readerViewModel.ReferencesService.DeleteReference(referenceViewModel.Reference);
                // Runs after the awaited delete, so the list is already updated; if that was the
                // last item, selection mode and select-all are switched off.
                UpdateSelectModeState();
            }
        }

        /// <summary>
        /// Builds one combined clipboard entry from every selected item, or shows the no-selection
        /// message when nothing is selected.
        /// </summary>
        private void CopyToClipboardSelectedCommandBehaviour()
        {
            if (References.Any(referenceViewModel => referenceViewModel.IsSelected))
            {
                StringBuilder textContent = new StringBuilder();
                StringBuilder htmlContent = new StringBuilder();
                // Each checked flag adds its option. For example, AreExcerptsSelected and
                // AreReferencesSelected true with AreCitationsSelected false gives Excerts |
                // References; with none checked, None is passed on to each item.
                ReferenceClipboardOptions referenceClipboardOptions = ((AreExcerptsSelected ? ReferenceClipboardOptions.Excerts : ReferenceClipboardOptions.None) |
                                                                       (AreCitationsSelected ? ReferenceClipboardOptions.Citations : ReferenceClipboardOptions.None) |
                                                                       (AreReferencesSelected ? ReferenceClipboardOptions.References : ReferenceClipboardOptions.None));
                foreach (var reference in References.Where(reference => reference.IsSelected))
                {
                    textContent.Append(reference.GetClipboardTextContent(referenceClipboardOptions));
                    // Appending the item text and then two line ends leaves one blank line between
                    // entries in the plain-text form.
                    textContent.AppendLine();
                    textContent.AppendLine();

                    htmlContent.Append(reference.GetClipboardHtmlContent(referenceClipboardOptions));
                    // The HTML form gets the same gap from two <br> tags after each entry.
                    htmlContent.AppendLine("<br><br>");
                }
                Utilities.ClipboardHelper.CopyToClipboard(htmlContent.ToString(), textContent.ToString());
            }
            else
            {
                App.DisplaySimpleMessage("ReferencesList_NoSelectedReferencesToCopyTitle", "ReferencesList_NoSelectedReferencesToCopyMessage");
            }
        }

        /// <summary>
        /// Asks for confirmation only when something is selected; otherwise it shows the
        /// no-selection message and deletes nothing.
        /// </summary>
        private async void DeleteSelectedCommandBehaviour()
        {
            if (References.Any(referenceViewModel => referenceViewModel.IsSelected))
            {
                if (App.DisplaySimpleQuestion("ReferencesList_AskDeleteSelectedReferencesTitle", "ReferencesList_AskDeleteSelectedReferencesMessage"))
                {
                    // ToList takes a snapshot first, because each awaited delete raises a Remove
                    // event whose handler removes an item from References while this loop is still
                    // running.
                    foreach (var reference in References.Where(reference => reference.IsSelected).ToList())
                    {
                        await _readerViewModel.ReferencesService.DeleteReference(reference.Reference);
                    }
                    UpdateSelectModeState();
                }
            }
            else
            {
                App.DisplaySimpleMessage("ReferencesList_NoSelectedReferencesToDeleteTitle", "ReferencesList_NoSelectedReferencesToDeleteMessage");
            }
        }

        /// <summary>
        /// Mirrors single-item changes in the service's collection into References and rebuilds the
        /// whole list on Reset; Replace and Move actions fall through with no change.
        /// </summary>
        private void ReferencesOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
        {
            switch (notifyCollectionChangedEventArgs.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // Reads only the first new item, so one Add event adds at most one view model.
                    Reference referenceToAdd = (Reference)notifyCollectionChangedEventArgs.NewItems[0];
                    // The identity check keeps a reference that is already shown from being
                    // wrapped twice, for example when Load has just rebuilt the list from the same
                    // collection.
                    if (IsValidCurrentFilter(referenceToAdd) && !References.Any(referenceViewModel => referenceViewModel.Reference == referenceToAdd))
                    {
                        // A new item follows the current selection-mode visibility, but its
                        // IsSelected is not set from AreReferencesMultiSelected.
                        References.Add(new ReferenceViewModel(referenceToAdd) { IsSelectedVisible = IsSelectionModeEnabled });
                        NotifyPropertyChanged("HasReferences");
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    Reference referenceToRemove = (Reference)notifyCollectionChangedEventArgs.OldItems[0];
                    // References from other books were never added, so their removal is skipped;
                    // HasReferences and selection mode are updated only for the current book.
                    if (IsValidCurrentFilter(referenceToRemove))
                    {
                        var referenceViewModel = References.FirstOrDefault(reference => referenceToRemove == reference.Reference);
                        if (referenceViewModel != null)
                        {
                            References.Remove(referenceViewModel);
                        }
                        NotifyPropertyChanged("HasReferences");
                        UpdateSelectModeState();
                    }
                    break;
                // Reset carries no item list, so the view is rebuilt from the service's current
                // contents.
                case NotifyCollectionChangedAction.Reset:
                    RefreshReferences();
                    break;
            }
        }

        /// <summary>
        /// Replaces the list with a fresh view model for every service reference that passes the
        /// filter. New items keep their default IsSelectedVisible, whatever the selection mode is.
        /// </summary>
        private void RefreshReferences()
        {
            References.Clear();
            foreach (var reference in _readerViewModel.ReferencesService.References)
            {
                if (IsValidCurrentFilter(reference))
                {
                    References.Add(new ReferenceViewModel(reference));
                }
            }
            NotifyPropertyChanged("HasReferences");
        }

        /// <summary>
        /// Passes everything when no book is set. With book id 7, a reference whose LanvovexBookId
        /// is 3 is rejected and one with 7 is accepted.
        /// </summary>
        private bool IsValidCurrentFilter(Reference reference)
        {
            bool isValid = true;
            if (_lanvovexBook != null)
            {
                isValid = reference.LanvovexBookId == _lanvovexBook.id;
            }
            return isValid;
        }

        /// <summary>
        /// Adapts ReferenceViewModel.Compare to the delegate form that the ordered collection
        /// takes.
        /// </summary>
        private static int ReferenceViewModelComparer(ReferenceViewModel x, ReferenceViewModel y)
        {
            return x.Compare(y);
        }

        /// <summary>
        /// Leaves the modes alone while any item remains; it resets them only when the list has
        /// become empty.
        /// </summary>
        private void UpdateSelectModeState()
        {
            if (!References.Any())
            {
                IsSelectionModeEnabled = false;
                AreReferencesMultiSelected = false;
            }
        }

        #endregion
    }
}
