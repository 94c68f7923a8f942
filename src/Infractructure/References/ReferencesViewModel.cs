/*
 * Lists every reference held by the reader's ReferencesService, with no book filter, and offers
 * the same single and multi-selection copy and delete commands. The constructor only creates the
 * sorted collection, and Load must run before any command, because Load supplies the reader whose
 * service all deletes and refreshes use. It does not subscribe to the service's change events.
 * Instead, each delete removes the matching view model itself and then calls RefreshGroups, which
 * raises HasReferences and clears selection mode once the list is empty. The service is
 * initialized at most once, on the first Load.
 */
using System.Linq;
using System.Text;
using System.Windows.Input;
using TormeRa.Utilities;
using TormeRa.ViewModels;
using TormeRa.Pages;

// ReSharper disable once CheckNamespace
namespace TormeRa.Infractructure.References
{
    public class ReferencesViewModel : ViewModelBase
    {
        #region PRIVATE FIELDS

        private ReferenceViewModel _currentReferenceViewModel;
        /// <summary>
        /// Set by Load rather than the constructor; it stays null until then, so the delete
        /// commands depend on Load having run first.
        /// </summary>
        private ReaderViewModel _readerViewModel;
        /// <summary>
        /// Makes sure that only the first Load awaits ReferencesService.Initialize; later loads
        /// just rebuild the list.
        /// </summary>
        private bool _isLoaded;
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

        public ReferencesViewModel()
        {
            // Items are kept through ReferenceViewModelComparer, which defers to
            // ReferenceViewModel.Compare.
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
        /// A real change copies the value into IsSelected on every current item; setting the same
        /// value again does nothing.
        /// </summary>
        public bool AreReferencesMultiSelected
        {
            get { return _areReferencesMultiSelected; }
            set
            {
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
        /// A real change shows or hides the selection control of every current item.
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

        /// <summary>
        /// Computed on each read; RefreshGroups raises its change notice after the list changes.
        /// </summary>
        public bool HasReferences
        {
            get { return References != null && References.Any(); }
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

        #region PUBLIC DELEGATES

        public System.Action CopyToClipboardExecute;

        #endregion

        #region PRIVATE METHODS

        /// <summary>
        /// Always copies all three parts of one item in both HTML and text form, whatever the
        /// AreXSelected flags say.
        /// </summary>
        private static void CopyToClipboardSingleCommandBehaviour(ReferenceViewModel referenceViewModel)
        {
            string htmlContent = referenceViewModel.GetClipboardHtmlContent(ReferenceClipboardOptions.Excerts | ReferenceClipboardOptions.Citations | ReferenceClipboardOptions.References);
            string textContent = referenceViewModel.GetClipboardTextContent(ReferenceClipboardOptions.Excerts | ReferenceClipboardOptions.Citations | ReferenceClipboardOptions.References);
            ClipboardHelper.CopyToClipboard(htmlContent, textContent);
        }

        /// <summary>
        /// Deletes without a confirmation question.
        /// </summary>
        private async void DeleteSingleCommandBehaviour(ReferenceViewModel referenceViewModel)
        {
            await _readerViewModel.ReferencesService.DeleteReference(referenceViewModel.Reference);
            // Removed by hand after the awaited service delete, since this view model does not
            // listen to the service's collection.
            References.Remove(referenceViewModel);
            RefreshGroups();
        }

        /// <summary>
        /// Returns true when any item is selected; otherwise it shows the no-copy message and
        /// returns false.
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

        private void CopyToClipboardSelectedCommandBehaviour()
        {
            if (References.Any(referenceViewModel => referenceViewModel.IsSelected))
            {
                StringBuilder textContent = new StringBuilder();
                StringBuilder htmlContent = new StringBuilder();
                // For example, only AreCitationsSelected true gives Citations alone; all three
                // false gives None.
                ReferenceClipboardOptions referenceClipboardOptions = ((AreExcerptsSelected ? ReferenceClipboardOptions.Excerts : ReferenceClipboardOptions.None) |
                                                                               (AreCitationsSelected ? ReferenceClipboardOptions.Citations : ReferenceClipboardOptions.None) |
                                                                               (AreReferencesSelected ? ReferenceClipboardOptions.References : ReferenceClipboardOptions.None));
                foreach (var reference in References.Where(reference => reference.IsSelected))
                {
                    textContent.Append(reference.GetClipboardTextContent(referenceClipboardOptions));
                    // Two line ends after each text entry leave a blank line between entries, and
                    // the HTML form uses "<br><br>" for the same gap.
                    textContent.AppendLine();
                    textContent.AppendLine();

                    htmlContent.Append(reference.GetClipboardHtmlContent(referenceClipboardOptions));
                    htmlContent.AppendLine("<br><br>");
                }
                ClipboardHelper.CopyToClipboard(htmlContent.ToString(), textContent.ToString());
            }
            else
            {
                App.DisplaySimpleMessage("ReferencesList_NoSelectedReferencesToCopyTitle", "ReferencesList_NoSelectedReferencesToCopyMessage");
            }
        }

        private async void DeleteSelectedCommandBehaviour()
        {
            if (References.Any(referenceViewModel => referenceViewModel.IsSelected))
            {
                // The snapshot from ToList lets the loop remove items from References without
                // breaking the enumeration; each item is deleted from the service and then from
                // the list, one at a time.
                foreach (var reference in References.Where(reference => reference.IsSelected).ToList())
                {
                    await _readerViewModel.ReferencesService.DeleteReference(reference.Reference);
                    References.Remove(reference);
                }
                RefreshGroups();
            }
            else
            {
                App.DisplaySimpleMessage("ReferencesList_NoSelectedReferencesToDeleteTitle", "ReferencesList_NoSelectedReferencesToDeleteMessage");
            }
        }

        /// <summary>
        /// Clears select-all and selection mode before the rebuild, so a reload starts with every
        /// item unselected and its selection control hidden.
        /// </summary>
        public async System.Threading.Tasks.Task Load(ReaderViewModel readerViewModel)
        {
            _readerViewModel = readerViewModel;
            AreReferencesMultiSelected = false;
            IsSelectionModeEnabled = false;
            if (! _isLoaded)
            {
                _isLoaded = true;
                // Awaited before RefreshReferences, so the first rebuild already sees every stored
                // reference.
                await _readerViewModel.ReferencesService.Initialize();
            }
            RefreshReferences();
        }

        /// <summary>
        /// With all three flags false, the next multi-item copy passes None to each item until a
        /// flag is set again.
        /// </summary>
        public void ResetCopyToClipboardOptions()
        {
            AreExcerptsSelected = false;
            AreCitationsSelected = false;
            AreReferencesSelected = false;
        }

        /// <summary>
        /// Rebuilds the list from every reference in the service; new items keep their default
        /// selection visibility.
        /// </summary>
        private void RefreshReferences()
        {
            References.Clear();
            foreach (var reference in _readerViewModel.ReferencesService.References)
            {
                References.Add(new ReferenceViewModel(reference));
            }
            RefreshGroups();
        }

        /// <summary>
        /// Runs after every rebuild or delete so that HasReferences and selection mode match the
        /// current list.
        /// </summary>
        private void RefreshGroups()
        {
            NotifyPropertyChanged("HasReferences");
            UpdateSelectModeState();
        }

        private static int ReferenceViewModelComparer(ReferenceViewModel x, ReferenceViewModel y)
        {
            return x.Compare(y);
        }

        /// <summary>
        /// Only an empty list switches both modes off; while any item remains, they stay as the
        /// user left them.
        /// </summary>
        private void UpdateSelectModeState()
        {
            if (! References.Any())
            {
                IsSelectionModeEnabled = false;
                AreReferencesMultiSelected = false;
            }
        }

        #endregion
    }
}
