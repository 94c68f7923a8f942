using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.ExceptionServices;
using System.Security.Permissions;
using System.Speech.Synthesis;
using System.Speech.Synthesis.TtsEngine;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Serialization;
using TormeRa.Book;
using TormeRa.Database;
using TormeRa.NetMessaging;
using TormeRa.Pages;
using TormeRa.Pages.Menu;
using TormeRa.Reader;
using TormeRa.Settings;
using TormeRa.SpeechRead;
using TormeRa.Utilities;
using NLog;
using File = System.IO.File;

namespace TormeRa {
    /// <summary>
    ///     Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application {
        private NLog.Logger log = LogManager.GetCurrentClassLogger();
    }
}
