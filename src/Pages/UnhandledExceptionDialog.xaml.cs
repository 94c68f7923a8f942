/*
 * Builds a crash report from an exception, the tail of the current log file and machine details,
 * then shows the report ID, error type and combined log text. Each gathering step has its own try
 * block, so one failing step leaves only its field null. The Send button runs the upload on a
 * background task: a DNS-based online check first, then DeviceApi.SendErrorReport. The results
 * come back to the UI thread through Dispatcher.Invoke. m_sendingError blocks repeat sends while
 * one is in flight, and the window closes only after a successful send.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;
using TormeRa.Lanvovex;
using TormeRa.Interop;
using TormeRa.Settings;
using NLog;
using Newtonsoft.Json;
using TormeRa.Controls;

namespace TormeRa.Pages
{
    /// <summary>
    /// Interaction logic for UnhandledExceptionDialog.xaml
    /// </summary>
    public partial class UnhandledExceptionDialog : ReaderDialog
    {
        /// <summary>
        /// GetReportInformation reads this field, so it must be set before the report is built.
        /// </summary>
        private Exception m_exception;
        private LanvovexErrorReport m_report = null;
        private const int c_lastLogLinesCount = 200;
        /// <summary>
        /// Set on the UI thread and cleared only inside the failure callbacks; on success it stays
        /// true because the window closes.
        /// </summary>
        private bool m_sendingError = false;

        private Logger log = NLog.LogManager.GetCurrentClassLogger();

        public UnhandledExceptionDialog(Exception ex)
        {
            InitializeComponent();

            m_exception = ex;
            // The report is built once here and reused for every send attempt, so retries keep the
            // same ReportId.
            m_report = GetReportInformation();

            this.ErrorTextBoxCrashLog.Text = m_report.AllCrashLogging;
            this.ErrorTextBoxErrorType.Text = ex.GetType().Name;
            this.ErrorTextBoxReportId.Text = m_report.ReportId;
        }

        private LanvovexErrorReport GetReportInformation()
        {
            var report = new LanvovexErrorReport();
            try
            {
                var file = App.GetCurrentLoggingFile();
                // If the log file is missing, LastLogging stays null and appears as an empty line
                // in AllCrashLogging.
                if (System.IO.File.Exists(file))
                {
                    var lines = File.ReadAllLines(file);
                    string[] last;
                    // Only the last 200 lines are kept: a 350-line log is copied from index 150
                    // for 200 lines, and a log of 200 lines or fewer is kept whole.
                    if (lines.Length <= c_lastLogLinesCount)
                    {
                        last = lines;
                    }
                    else
                    {
                        last = new string[c_lastLogLinesCount];
                        Array.Copy(lines, lines.Length - c_lastLogLinesCount, last, 0, c_lastLogLinesCount);
                    }
                    lines = null;

                    // The extract is prefixed with the log file path and a newline.
                    report.LastLogging = $"{file}:{Environment.NewLine}{string.Join(Environment.NewLine, last)}";

                }
            }
            catch (Exception ex)
            {
                log.Warn(ex, "Couldn't get logfile extract: " + ex.Message);
            }

            try
            {
                report.SysInfo = GetSysinfo(m_exception);
            }
            catch (Exception e)
            {
                log.Warn(e, "Couldn't build sysinfo: " + e.Message);
            }

            try
            {
                //Add the stack trace and the exception details
                report.StackTrace = m_exception.StackTrace;

                // Only one level of inner exception is appended; deeper inner exceptions are not
                // included.
                if (m_exception.InnerException != null)
                {
                    report.StackTrace += Environment.NewLine + Environment.NewLine
                        + "Inner exception:" + Environment.NewLine
                        + m_exception.InnerException.StackTrace;
                }

                // If TargetSite is null, the summary ends with " @ " and nothing after it.
                report.ErrorSummary = m_exception.GetType().Name + " @ " + m_exception.TargetSite;

                // Passing true captures file information; frame 0 is the method that threw.
                // Without symbols the line and column come back as 0 and are shown as "???"; an
                // exception that was never thrown has no frame, and ErrorLocation stays null.
                var trace = new StackTrace(m_exception, true);
                var frame = trace.GetFrame(0);
                if (frame != null)
                {
                    var method = frame.GetMethod();
                    var fileName = frame.GetFileName();
                    var lineNumber = frame.GetFileLineNumber();
                    var columnNumber = frame.GetFileColumnNumber();

                    report.ErrorLocation = string.Format("{0} - {1} @ line {2}, col {3}",
                        method == null ? "<unknown method>" : method.Name,
                        fileName ?? "<unknown file>",
                        lineNumber == 0 ? "???" : lineNumber.ToString(),
                        columnNumber == 0 ? "???" : columnNumber.ToString()
                    );
                }
            }
            catch (Exception ex)
            {
                log.Warn(ex, "Problem building error summary information: " + ex.Message);
            }

            var rng = new Random();
            report.LanvovexUser = PersistentSettings.Instance.LanvovexUserId;
            if (String.IsNullOrEmpty(report.LanvovexUser))
                report.LanvovexUser = Environment.MachineName + "\\" + Environment.UserName;
            report.DateTimeUtc = DateTime.UtcNow;
            // The format is krwin-yyyyMMdd-HHmm-NNNNNN with a 24-hour clock. Next's upper bound is
            // exclusive, so the suffix runs from 100000 to 999998 and always has six digits.
            report.ReportId = $"krwin-{report.DateTimeUtc.ToString("yyyyMMdd-HHmm")}-{rng.Next(100000, 999999)}";

            return report;
        }

        private static string GetSysinfo(Exception e)
        {
            var sb = new StringBuilder();
            var lanvovexVersion = App.AppVersion;

            var osVersion = "Unknown";
            // Any failure while querying OS details leaves "Unknown". " SP " and the service pack
            // are appended only when a service pack string is present.
            try
            {
                osVersion = string.Format("{0} {1} {2}{3}",
                    OSInfo.GetOSNameString(), OSInfo.GetOSProductType(),
                    Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit",
                    string.IsNullOrEmpty(Environment.OSVersion.ServicePack) ? string.Empty :
                        " SP " + Environment.OSVersion.ServicePack);
            }
            catch (Exception) { }

            // Machine Details for remote diagnosis
            sb.Append(Environment.NewLine);
            // Both the local and UTC times are written so the report can be matched against local
            // log timestamps.
            sb.AppendFormat("***** Unhandled Exception @ {0} ({1} UTC){2}",
                DateTime.Now, DateTime.UtcNow, Environment.NewLine);
            sb.AppendLine("Machine   : " + Environment.MachineName);
            sb.AppendLine("Domain    : " + Environment.UserDomainName);
            sb.AppendLine("User      : " + Environment.UserName);
            sb.AppendLine("Version   : " + lanvovexVersion);
            sb.AppendLine("Framework : " + Environment.Version);
            sb.AppendLine("OSVersion : " + Environment.OSVersion);
            sb.AppendLine("OSDetail  : " + osVersion);
            // WorkingSet is the process's physical memory in bytes.
            sb.AppendLine("WorkingSet: " + Environment.WorkingSet);
            sb.AppendLine("64-bit OS : " + Environment.Is64BitOperatingSystem.ToString());
            sb.AppendLine("Processors: " + Environment.ProcessorCount);
            sb.AppendLine("Command   : " + Environment.CommandLine);
            sb.AppendLine("CurrentDir: " + Environment.CurrentDirectory);
            sb.AppendLine("----------" + Environment.NewLine);
            sb.AppendLine("Exception : " + e.GetType().Name);
            sb.AppendLine("Message   : " + e.Message);
            sb.AppendLine("Source    : " + e.Source);
            sb.AppendLine("Inner     : " + (e.InnerException == null ? "-none-" : e.InnerException.GetType().Name));
            sb.AppendLine("----------" + Environment.NewLine);
            sb.Append(Environment.NewLine);
            sb.Append(Environment.NewLine);

            return sb.ToString();
        }

        private void ErrorButtonSend_Click(object sender, RoutedEventArgs e)
        {
            log.Debug("Clicked to submit error report..");
            // Clicks while a send is in flight, or with no report built, are ignored.
            if (m_sendingError)
                return;
            if (m_report == null)
            {
                log.Warn("No error report created; leaving");
                return;
            }

            m_sendingError = true;
            ErrorButtonSend.IsEnabled = false;
            ErrorButtonSend.Content = App.GetString("ErrorDialogSendButtonSending");
            ErrorButtonSendProgressBar.Visibility = Visibility.Visible;

            // The DNS lookup and the upload run off the UI thread; every control update inside is
            // marshalled back through Dispatcher.Invoke.
            System.Threading.Tasks.Task.Run(() =>
            {
                log.Debug("In sending task..");
                if (!IsOnline())
                {
                    log.Debug("Online check failed");
                    // Invoke is synchronous, so the task waits while the modal message is shown.
                    // The button is re-enabled first, but m_sendingError is cleared only after the
                    // message is dismissed.
                    this.Dispatcher.Invoke((Action)(() =>
                    {
                        ResetErrorButtonSend();
                        InternalDisplayMessage("ErrorDialogNoInternetTitle", "ErrorDialogNoInternetMessage");
                        m_sendingError = false;
                    }));
                    return;
                }
                // A false result is treated as a failed send and lets the user retry.
                if (!DeviceApi.SendErrorReport(m_report))
                {
                    log.Error("Negative response from SendErrorReport");
                    this.Dispatcher.Invoke((Action)(() =>
                    {
                        ResetErrorButtonSend();
                        InternalDisplayMessage("ErrorDialogSendFailedTitle", "ErrorDialogSendFailedMessage");
                        m_sendingError = false;
                    }));
                    return;
                }

                log.Info("Report successfully sent, showing message dialog and exiting");
                this.Dispatcher.Invoke((Action)(() =>
                {
                    // The indeterminate bar is turned into a full determinate bar to show
                    // completion.
                    ErrorButtonSendProgressBar.IsIndeterminate = false;
                    ErrorButtonSendProgressBar.Value = ErrorButtonSendProgressBar.Maximum;
                    ErrorButtonSend.Content = App.GetString("ErrorDialogSendButtonSent");
                    InternalDisplayMessage("ErrorDialogSendSuccessTitle", "ErrorDialogSendSuccessMessage");
                    // The window closes only after the user dismisses the success message.
                    this.Close();
                }));
            });
        }

        /// <summary>
        /// Restores the button's idle text and state; Hidden keeps the progress bar's layout space
        /// so the row does not shift.
        /// </summary>
        public void ResetErrorButtonSend()
        {
            ErrorButtonSend.Content = App.GetString("ErrorDialogSendButton");
            ErrorButtonSend.IsEnabled = true;
            ErrorButtonSendProgressBar.Visibility = Visibility.Hidden;
        }

        public void InternalDisplayMessage(string titleResourceId, string messageResourceId)
        {
            // Both arguments are resource keys looked up through App.GetString. Setting Owner
            // keeps the modal box tied to this window.
            var simpleMessageBox = new AppMessageDialogBox(App.GetString(titleResourceId), App.GetString(messageResourceId));
            simpleMessageBox.Owner = this;
            simpleMessageBox.ShowDialog();
        }

        /// <summary>
        /// Being online here means only that DNS resolves a fixed host name; no connection is
        /// opened. A SocketException means offline, and any other exception also returns false but
        /// is logged as an error.
        /// </summary>
        private bool IsOnline()
        {
            try
            {
                log.Debug("doing DNS lookup to check connectivity");
                var dns = Dns.GetHostEntry("www.reader-vendor.example");
                log.Debug("OK: {0} for lanvovex www", dns.AddressList.FirstOrDefault());
                return true;
            }
            catch (System.Net.Sockets.SocketException s)
            {
                log.Debug("Couldn't ping lanvovex static site, we don't seem to be online? " + s.Message);
                return false;
            }
            catch (Exception e)
            {
                log.Error(e, "Problem pinging lanvovex www: " + e.Message);
                return false;
            }
        }
    }

    /// <summary>
    /// Carries the gathered report fields; any field whose gathering step failed stays null.
    /// </summary>
    public class LanvovexErrorReport
    {
        public string LastLogging { get; set; } = null;
        public string StackTrace { get; set; } = null;
        public string SysInfo { get; set; } = null;
        public string LanvovexUser { get; set; } = null;
        public string ErrorSummary { get; set; } = null;
        public string ErrorLocation { get; set; } = null;
        public string ReportId { get; set; } = null;
        public DateTime DateTimeUtc { get; set; } = default(DateTime);

        /// <summary>
        /// JsonIgnore keeps this derived text out of Json.NET serialization. Null parts become
        /// empty strings in the interpolation.
        /// </summary>
        [JsonIgnore]
        public string AllCrashLogging => $"{SysInfo}{Environment.NewLine}{LastLogging}{Environment.NewLine}";
    }
}
