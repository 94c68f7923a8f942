/*
 * Builds and shows modal error dialogs, each with a message followed by a bracketed tag made of a
 * category letter and a code, using the mask "{0}\n\n[{1}/{2}]". App errors look up a localized
 * text by ErrorCode. Fulfillment and activation errors show the caller's message. RMSDK errors
 * show a fixed localized text, tagged with a code read from the front of the raw message. A
 * one-shot flag set by IgnoreNextRmsdkError lets the next RMSDK error be dropped when it starts
 * with a listed code, and that next error clears the flag whether or not it is dropped.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;

using NLog;

using TormeRa.Interop;
using TormeRa.Pages;
using TormeRa.Utilities;

namespace TormeRa.Reader
{
    public class ErrorHandler
    {
        private const string c_rmsdkWarningPrefix = "W_";
        private const string c_errorMessageMask = "{0}\n\n[{1}/{2}]";
        private const string c_generalErrorIdentifier = "E";
        private const string c_fulfillmentErrorIdentifier = "F";
        private const string c_activationErrorIdentifier = "A";
        private const string c_activationForFulfillmentErrorIdentifier = "AF";
        private const string c_rmsdkErrorIdentifier = "R";
        
        /// <summary>
        /// Matched as prefixes of the whole raw message, and consulted only while the one-shot
        /// ignore flag is set.
        /// </summary>
        private static readonly string[] s_ignorableRmsdkErrorCodes = new string[]
        {
            "W_PKG_BKMK_INVALID"
        };


        private static ErrorHandler s_instance = new ErrorHandler();
        public static ErrorHandler Instance
        {
            get
            {
                return s_instance;
            }
        }

        #region Static Methods
        /// <summary>
        /// Because a static constructor is declared, even an empty one, s_instance is created on
        /// first use of the type rather than at a time the runtime chooses.
        /// </summary>
        static ErrorHandler()
        {
        }
        #endregion

        #region Instance Methods

        // Data
        private Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Indexed by the integer value of ErrorCode and sized to the number of enum values. Slots
        /// that get no text below stay null, and string.Format shows a null as an empty message
        /// line.
        /// </summary>
        string[] m_errorMessages;
        /// <summary>
        /// One-shot flag that the next ShowRmsdkErrorMessage call reads and clears.
        /// </summary>
        private bool m_ignoreNextRmsdkError;
        
        // Code
        private ErrorHandler()
        {
            m_errorMessages = new string[Enum.GetValues(typeof(ErrorCode)).Length];
            m_errorMessages[(int)ErrorCode.Unknown] = App.GetString("UnknownErrorMessage");
            m_errorMessages[(int)ErrorCode.FailureToCopyDocumentToLibrary] = App.GetString("FailureToCopyDocumentToLibraryErrorMessage");
        }

        public static bool IsRmsdkWarningMessage(string fullErrorMsg)
        {
            return fullErrorMsg.StartsWith(c_rmsdkWarningPrefix);
        }

        public void ShowAppErrorMessage(ErrorCode code)
        {
            log.Info("ShowAppErrorMessage() for ErrorCode " + code);
            int errorIndex = (int)code;
            // Example: a code whose value is 1 produces "<localized text>\n\n[E/1]".
            string formattedError = string.Format(c_errorMessageMask, m_errorMessages[errorIndex], c_generalErrorIdentifier, errorIndex);
            ShowErrorMessage(formattedError);
        }

        public void ShowFulfillmentErrorMessage(string message, FulfillmentError errorCode)
        {
            log.Info("ShowFulfillmentErrorMessage() for FulfillmentError {0}: '{1}'", errorCode, message);
            string formattedError = string.Format(c_errorMessageMask, message, c_fulfillmentErrorIdentifier, (int)errorCode);
            ShowErrorMessage(formattedError);
        }

        public void ShowActivationErrorMessage(string message, ActivationError errorCode, bool activationForFulfillment)
        {
            log.Info("ShowActivationErrorMessage() for ActivationError {0}: '{1}' (activationForFulfillment:{2})", errorCode, message, activationForFulfillment);
            // The tag is AF when the activation is part of a fulfillment and A otherwise, and the
            // ActivationError value follows the slash.
            string activationIdentifier = activationForFulfillment ? c_activationForFulfillmentErrorIdentifier : c_activationErrorIdentifier;
            string formattedError = string.Format(c_errorMessageMask, message, activationIdentifier, (int)errorCode);
            ShowErrorMessage(formattedError);
        }

        public void IgnoreNextRmsdkError()
        {
            m_ignoreNextRmsdkError = true;
        }

        public void DoNotIgnoreNextRmsdkError()
        {
            m_ignoreNextRmsdkError = false;
        }

        public void ShowRmsdkErrorMessage(string message)
        {
            log.Warn("ShowRmsdkErrorMessage(): '{0}'", message);

            string errorCode = FindRmsdkErrorCode(message);
            // The flag is cleared before the list is checked, so an error that does not match
            // still uses up the flag and is shown.
            if (m_ignoreNextRmsdkError)
            {
                m_ignoreNextRmsdkError = false;
                if (s_ignorableRmsdkErrorCodes.Any(e => message.StartsWith(e)) == true)
                {
                    log.Debug("  Ignoring RMSDK error message (on ignorable list + ignoreNextRmsdkError set)");
                    return;
                }
            }
            // The raw message is only logged; the dialog shows the generic localized text with the
            // extracted code in the tag.
            string formattedError = string.Format(c_errorMessageMask, App.GetString("RmsdkErrorMessage"), c_rmsdkErrorIdentifier, errorCode);
            ShowErrorMessage(formattedError);
        }

        /// <summary>
        /// Collects the leading run of uppercase letters and underscores and stops at the first
        /// other character. For example, "W_PKG_BKMK_INVALID at x" gives "W_PKG_BKMK_INVALID", and
        /// "E_X1" gives "E_X". A message that starts with a lowercase letter, digit or space gives
        /// an empty code.
        /// </summary>
        private string FindRmsdkErrorCode(string errorMessage)
        {
            log.Debug("FindRmsdkErrorCode('{0}')", errorMessage);
            StringBuilder errorCode = new StringBuilder();
            for (int i = 0; i < errorMessage.Length; i++)
            {
                if (errorMessage[i] == '_' || (Char.IsLetter(errorMessage[i]) && Char.IsUpper(errorMessage[i])))
                {
                    errorCode.Append(errorMessage[i]);
                    continue;
                }
                else
                {
                    log.Debug("  = '" + errorCode + "'");
                    return errorCode.ToString();
                }
            }
            log.Debug("  = '" + errorCode + "'");
            return errorCode.ToString();
        }

        private void ShowErrorMessage(string errorMessage)
        {
            log.Warn("ShowErrorMessage('{0}')", errorMessage);
            // The dialog is owned by the application's main window, and ShowDialog blocks the
            // caller until the user closes it.
            AppMessageDialogBox dialog = new AppMessageDialogBox(App.GetString("FennovanErrorMessageCaption"), errorMessage);

            dialog.Owner = Application.Current.MainWindow;
            
            dialog.ShowDialog();
        }

        #endregion Instance Methods
    }
}
