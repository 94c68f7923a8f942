/*
 * Shows a book's references through a ReferencesViewModel that the dialog creates as its
 * DataContext and fills asynchronously once the window has loaded. The copy button first asks the
 * view model whether copying can go ahead. It then opens an options dialog and, on OK, passes the
 * chosen excerpt, citation and reference flags to the view model before running its copy command.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;
using TormeRa.Infractructure.References;
using TormeRa.DocumentDescription;
using TormeRa.Utilities;
using TormeRa.ViewModels;

namespace TormeRa.Pages
{
    public partial class ReferencesDialogBox : Controls.ReaderDialog
    {
        private readonly ReaderViewModel _readerViewModel;

        private ReferencesViewModel ReferencesViewModel {
            // A direct cast, so this throws if the DataContext is replaced with another type.
            get { return (ReferencesViewModel)DataContext; }
        }

        public ReferencesDialogBox(ReaderViewModel readerViewModel)
        {
            InitializeComponent();
            _readerViewModel = readerViewModel;
            DataContext = new ReferencesViewModel();
        }
        protected virtual async void OnLoaded(object sender, RoutedEventArgs e)
        {
           // Loading is awaited from the Loaded handler, so the window appears before the
           // references arrive.
           await ReferencesViewModel.Load(_readerViewModel);
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            Unload();
        }

        private void Unload()
        {
            Close();
        }

        private void OnButtonCopySelectedReferencesToClipboardClicked(object sender, RoutedEventArgs e)
        {
            // The options dialog is shown only when the view model's check passes.
            if (ReferencesViewModel.CheckCopyToClipboardSelectedReferences())
            {
                var dialogBox = new CopyReferencesToClipboardOptionsDialogBox { Owner = (Window)Parent };
                dialogBox.ShowDialog();

                if (dialogBox.DialogResult != null)
                {
                    // The three flags are set before the command runs, because the copy command is
                    // executed right after them with a null parameter.
                    if (dialogBox.DialogResult.Value)
                    {
                        ReferencesViewModel.AreExcerptsSelected = dialogBox.AreExcerptsSelected;
                        ReferencesViewModel.AreCitationsSelected = dialogBox.AreCitationsSelected;
                        ReferencesViewModel.AreReferencesSelected = dialogBox.AreReferencesSelected;

                        ReferencesViewModel.CopyToClipboardSelectedCommand.Execute(null);
                    }
                }
            }
        }
    }
}
