/*
 * Shows one annotation for adding or viewing, lets the user edit its note and pick a highlight
 * colour, then writes the outcome through the ReaderViewModel. The constructor keeps the
 * annotation's starting content and colour. OnLoaded fills the text and labels. The toggle buttons
 * write the picked colour straight into the shared Annotation object. On OK, the current values
 * are compared with the saved starting ones to choose a single view model call: add, colour update
 * or content update. Delete and send act on the same object, and the caller reads IsCreated and
 * HighlightColor after the dialog closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TormeRa.DocumentDescription;
using TormeRa.Controls;
using TormeRa.ViewModels;

namespace TormeRa.Pages
{
    public partial class AnnotationDialogBox : ReaderDialog
    {
        /// <summary>
        /// Owns the add, update, delete and send operations that the buttons trigger.
        /// </summary>
        private readonly ReaderViewModel m_viewModel;
        private readonly Annotation m_currentAnnotation;
        private readonly bool m_isNewAnnotation;
        /// <summary>
        /// Captured before any edit, so OnOkClick can tell whether the note changed.
        /// </summary>
        private readonly string m_previousHighlightContent;
        /// <summary>
        /// Captured before any toggle click changes the annotation's colour, so OnOkClick can
        /// detect a colour change.
        /// </summary>
        private readonly string m_previousHighlightColor;

        public AnnotationDialogBox(ReaderViewModel viewModel, Annotation annotation, bool isNewAnnotation)
        {
            InitializeComponent();
            m_viewModel = viewModel;
            m_currentAnnotation = annotation;
            m_isNewAnnotation = isNewAnnotation;
            m_previousHighlightContent = annotation.Content;
            m_previousHighlightColor = annotation.HighlightColor;

            // Delete and the send button are shown only for an existing annotation.
            ButtonDelete.Visibility = m_isNewAnnotation ? Visibility.Collapsed : Visibility.Visible;
            ButtonSendToOneNote.Visibility = m_isNewAnnotation ? Visibility.Collapsed : Visibility.Visible;

            // Checks the toggle whose colour string exactly equals the annotation's current
            // colour; if none matches, all stay unchecked.
            SetupHightlightButtons();
        }

        /// <summary>
        /// Set only when OK stores a new annotation; otherwise it stays null.
        /// </summary>
        public string HighlightColor { get; private set; }

        /// <summary>
        /// True only after OK has added a new annotation; cancel, delete or editing an existing one
        /// leave it false.
        /// </summary>
        public bool IsCreated { get; private set; }

        protected virtual void OnLoaded(object sender, RoutedEventArgs e)
        {
            ExcerptText.Text = m_currentAnnotation.GetName(m_viewModel);
            StackPanelHighlightColor.Visibility = m_currentAnnotation.Type == Infractructure.AnnotationType.Highlight
                ? Visibility.Visible
                : Visibility.Collapsed;
            
            // A new annotation keeps the markup's default title and label and an empty note box.
            if (m_isNewAnnotation)
            {
                // If this annotation is being created, don't modify the dialog box
                return;
            }

            AnnotationDialogTitle.Text = App.GetString("ViewAnnotationDialogBoxTitle");
            AnnotationTextBlock.Text = App.GetString("ViewAnnotationTextBlock");
            AnnotationText.Text = m_currentAnnotation.Content;
        }

        private async void OnOkClick(object sender, RoutedEventArgs e)
        {
            // UpdateContent runs only when the text differs, so an untouched note still compares
            // equal to m_previousHighlightContent below.
            if (String.Compare(m_currentAnnotation.Content, AnnotationText.Text) != 0)
            {
                m_currentAnnotation.UpdateContent(AnnotationText.Text);
            }
            
            // Exactly one view model call runs, checked in this order: new annotation, colour
            // changed, content changed.
            if (m_isNewAnnotation)
            {
                await m_viewModel.AddAnnotation(m_currentAnnotation);
                HighlightColor = m_currentAnnotation.HighlightColor;
                IsCreated = true;
            }
            else if (m_previousHighlightColor != m_currentAnnotation.HighlightColor)
            {
                await m_viewModel.UpdateAnnotationHighlightColor(m_currentAnnotation);
            }
            else if (m_previousHighlightContent != m_currentAnnotation.Content)
            {
                await m_viewModel.UpdateAnnotationHighlightContent(m_currentAnnotation);
            }
            Close();
        }

        private async void OnDeleteClick(object sender, RoutedEventArgs e)
        {
            await m_viewModel.DeleteAnnotation(m_currentAnnotation);
            Close();
        }

        private void OnSendToOneNoteClick(object senger, RoutedEventArgs e)
        {
            // The typed note is copied into the annotation before sending, even though OK has not
            // been pressed.
            m_currentAnnotation.UpdateContent(AnnotationText.Text);
            m_viewModel.SendToOneNote(m_currentAnnotation);
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            // Nothing was saved, so the shared annotation gets back its starting colour and note.
            m_currentAnnotation.HighlightColor = m_previousHighlightColor;
            m_currentAnnotation.Content = m_previousHighlightContent;
            Close();
        }

        /// <summary>
        /// Makes the five buttons behave as one choice: every button except the clicked one is
        /// unchecked, and the clicked one's colour string is stored on the annotation.
        /// </summary>
        private void OnToggleButtonClicked(object sender, RoutedEventArgs e)
        {
            var button = (ToggleButton)sender;

            if (button != ToggleButtonYellow ) ToggleButtonYellow.IsChecked = false;
            else m_currentAnnotation.HighlightColor = "#FFC400";

            if (button != ToggleButtonBlue) ToggleButtonBlue.IsChecked = false;
            else m_currentAnnotation.HighlightColor = "#82CCFD";

            if (button != ToggleButtonPurple) ToggleButtonPurple.IsChecked = false;
            else m_currentAnnotation.HighlightColor = "#6E3391";

            if (button != ToggleButtonGreen) ToggleButtonGreen.IsChecked = false;
            else m_currentAnnotation.HighlightColor = "#8FCA45";

            if (button != ToggleButtonPink) ToggleButtonPink.IsChecked = false;
            else m_currentAnnotation.HighlightColor = "#EA3896";
        }

        private void SetupHightlightButtons()
        {
            ToggleButtonYellow.IsChecked = m_currentAnnotation.HighlightColor == "#FFC400";
            ToggleButtonBlue.IsChecked = m_currentAnnotation.HighlightColor == "#82CCFD";
            ToggleButtonPurple.IsChecked = m_currentAnnotation.HighlightColor == "#6E3391";
            ToggleButtonGreen.IsChecked = m_currentAnnotation.HighlightColor == "#8FCA45";
            ToggleButtonPink.IsChecked = m_currentAnnotation.HighlightColor == "#EA3896";
        }
    }
}
