/*
 * The client of the account and cloud web service: sign-in and account creation, the cloud bookshelf with its
 * fulfilment files and EPUB page names, notes, analytics events and crash reports. Each call sends its request over
 * HTTPS to Host and reads the answer its callers need, null or false when there is none. The session that Login opens
 * with the stored account's e-mail and password is kept for the calls that need it, and handed to the cloud-drive
 * calls as CurrentSessionId; a call whose session the server no longer knows logs in again once.
 * LoginStatusChanged tells each change in whether the server accepts the stored credentials.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Text;
using System.Threading.Tasks;
using NLog;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TormeRa.Infractructure;
using TormeRa.Lanvovex.RequestStructures;
using TormeRa.Pages;
using TormeRa.Settings;

namespace TormeRa.Lanvovex
{
    public static class DeviceApi
    {
        // The server's paths
        private const string c_createAccountPath = "/api/account";
        private const string c_loginPath = "/api/login";
        private const string c_orientedPath = "/api/oriented";
        private const string c_booksPath = "/api/books";
        private const string c_bookPartPath = "/api/books/{0}/{1}";
        private const string c_notePath = "/api/books/{0}/notes/{1}";
        private const string c_eventsPath = "/api/events/{0}";
        private const string c_errorReportPath = "/api/errorreport";

        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        // Certificates are checked as for the program's other requests, by ServicePointManager's rule where one is set
        // (Mono's HttpClient doesn't follow it by itself).
        private static readonly HttpClient s_client = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) =>
                ServicePointManager.ServerCertificateValidationCallback?.Invoke(request, certificate, chain, errors) ?? errors == SslPolicyErrors.None
        }) { Timeout = TimeSpan.FromSeconds(60) };
        private static readonly object s_loginLock = new object();
        private static string s_sessionUserId;
        private static bool s_credentialsValid = true;

        /// <summary>
        /// Raised with true or false when the server comes to accept or refuse the stored credentials.
        /// </summary>
        public static event Action<object, bool> LoginStatusChanged;

        /// <summary>
        /// The server's host (and port): App sets it to App.LanvovexHost at start.
        /// </summary>
        public static string Host { get; set; }

        public static string CurrentSessionId { get; private set; }

        public static bool IsConnected => CurrentSessionId != null && s_sessionUserId == PersistentSettings.Instance.LanvovexUserId;

        public static bool HaveCredentials => !string.IsNullOrEmpty(PersistentSettings.Instance.LanvovexUserId) &&
            !string.IsNullOrEmpty(PersistentSettings.Instance.LanvovexPassword);

        public static bool Login()
        {
            lock (s_loginLock)
            {
                CurrentSessionId = null;
                s_sessionUserId = PersistentSettings.Instance.LanvovexUserId;
                if (!HaveCredentials)
                {
                    return false;
                }
                try
                {
                    var request = new LoginRequest { username = s_sessionUserId, password = PersistentSettings.Instance.LanvovexPassword };
                    using (var response = Send(HttpMethod.Post, c_loginPath, request))
                    {
                        if (response.StatusCode != HttpStatusCode.Unauthorized && !response.IsSuccessStatusCode)
                        {
                            log.Warn("Login: the server answered {0}", response.StatusCode);
                            return false;
                        }
                        if (response.IsSuccessStatusCode)
                        {
                            CurrentSessionId = JsonConvert.DeserializeObject<LoginResult>(ReadContent(response)).sessionId;
                        }
                    }
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
                {
                    log.Warn(ex, "Login: no answer from the server: " + ex.Message);
                    return false;
                }
            }

            bool valid = CurrentSessionId != null;
            if (valid != s_credentialsValid)
            {
                s_credentialsValid = valid;
                LoginStatusChanged?.Invoke(null, valid);
            }
            return valid;
        }

        public static Tuple<CreateAccountResult, string> CreateAccount(string createAccountFullName, string createAccountEmail, string createAccountPassword)
        {
            try
            {
                var request = new CreateAccountRequest { fullName = createAccountFullName, email = createAccountEmail, password = createAccountPassword };
                using (var response = Send(HttpMethod.Post, c_createAccountPath, request))
                {
                    var result = JsonConvert.DeserializeObject<AccountApiResult>(ReadContent(response));
                    CreateAccountResult code;
                    if (result.Success)
                    {
                        code = CreateAccountResult.Success;
                    }
                    else if (!Enum.TryParse(result.Result, out code))
                    {
                        code = CreateAccountResult.Error;
                    }
                    return Tuple.Create(code, result.Msg);
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is JsonException)
            {
                log.Warn(ex, "CreateAccount: " + ex.Message);
                return Tuple.Create(CreateAccountResult.Error, ex.Message);
            }
        }

        /// <summary>
        /// Tells the server that this account has been set up on this device.
        /// </summary>
        public static void SetOrientedFlag()
        {
            Call(HttpMethod.Post, c_orientedPath);
        }

        public static LanvovexBookList GetUserBooks()
        {
            var json = Call(HttpMethod.Get, c_booksPath);
            return json == null ? null : JsonConvert.DeserializeObject<LanvovexBookList>(json);
        }

        /// <summary>
        /// Saves the book's fulfilment (ACSM) file in the temporary folder and gives its path.
        /// </summary>
        public static string DownloadFulfillmentFile(LanvovexBook lanvovexBook)
        {
            var acsm = Call(HttpMethod.Get, string.Format(c_bookPartPath, lanvovexBook.id, "fulfillment"));
            if (acsm == null)
            {
                return null;
            }
            var path = Path.Combine(AppSettings.TemporaryPath, lanvovexBook.id + ".acsm");
            File.WriteAllText(path, acsm);
            return path;
        }

        public static string GetEpubPageNames(LanvovexBook lanvovexBook)
        {
            return Call(HttpMethod.Get, string.Format(c_bookPartPath, lanvovexBook.id, "pagenames"));
        }

        public static List<LanvovexNote> GetNotes(LanvovexBook lanvovexBook)
        {
            var json = Call(HttpMethod.Get, string.Format(c_bookPartPath, lanvovexBook.id, "notes"));
            return json == null ? null : JsonConvert.DeserializeObject<List<LanvovexNote>>(json);
        }

        /// <summary>
        /// Gives the id the server gave the new note.
        /// </summary>
        public static string CreateNote(LanvovexBook lanvovexBook, LanvovexNote localNote)
        {
            var json = Call(HttpMethod.Post, string.Format(c_bookPartPath, lanvovexBook.id, "notes"), ServerNote(localNote));
            return json == null ? null : JsonConvert.DeserializeObject<CreateNoteResult>(json).id.ToString();
        }

        public static bool UpdateNote(LanvovexBook lanvovexBook, LanvovexNote localNote)
        {
            return Call(HttpMethod.Put, string.Format(c_notePath, lanvovexBook.id, localNote.id), ServerNote(localNote)) != null;
        }

        /// <summary>
        /// The note as the server keeps it: its time in Unix seconds, where the local row keeps .NET ticks (UTC).
        /// </summary>
        private static JObject ServerNote(LanvovexNote localNote)
        {
            JObject note = JObject.FromObject(localNote);
            note["time"] = Epoch.ToEpoch(new DateTime(long.Parse(localNote.time), DateTimeKind.Utc)).ToString();
            return note;
        }

        public static bool DeleteNote(LanvovexBook lanvovexBook, LanvovexNote localNote)
        {
            return Call(HttpMethod.Delete, string.Format(c_notePath, lanvovexBook.id, localNote.id)) != null;
        }

        /// <summary>
        /// Sends a JSON array of events of one kind ("log" for pages read, "events" for the others); false when the
        /// server did not take them.
        /// </summary>
        public static bool SendEvents(string kind, string json)
        {
            return Call(HttpMethod.Post, string.Format(c_eventsPath, kind), json, false) != null;
        }

        public static bool SendErrorReport(LanvovexErrorReport report)
        {
            return Call(HttpMethod.Post, c_errorReportPath, report, false) != null;
        }

        /// <summary>
        /// Sends a request in the session, logging in first when there is none, and again once when the server no
        /// longer knows it; without a session only when none is needed. Gives the answer's text, or null.
        /// </summary>
        private static string Call(HttpMethod method, string path, object body = null, bool sessionNeeded = true)
        {
            try
            {
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    if (!IsConnected && !Login() && sessionNeeded)
                    {
                        return null;
                    }
                    string sessionId = CurrentSessionId;
                    using (var response = Send(method, sessionId == null ? path : path + "?sid=" + HttpUtility.UrlEncode(sessionId), body))
                    {
                        if (response.StatusCode == HttpStatusCode.Unauthorized && sessionId != null)
                        {
                            CurrentSessionId = null;
                            continue;
                        }
                        if (!response.IsSuccessStatusCode)
                        {
                            log.Warn("{0} {1}: the server answered {2}", method, path, response.StatusCode);
                            return null;
                        }
                        return ReadContent(response);
                    }
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                log.Warn(ex, "{0} {1}: no answer from the server: {2}", method, path, ex.Message);
            }
            return null;
        }

        private static HttpResponseMessage Send(HttpMethod method, string path, object body)
        {
            var request = new HttpRequestMessage(method, "https://" + Host + path);
            if (body != null)
            {
                request.Content = new StringContent(body as string ?? JsonConvert.SerializeObject(body), Encoding.UTF8);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            }
            return s_client.SendAsync(request).GetAwaiter().GetResult();
        }

        private static string ReadContent(HttpResponseMessage response)
        {
            return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }
    }

    public class LoginResult
    {
        public string sessionId { get; set; }
        public string userid { get; set; }
    }

    public class AccountApiResult
    {
        public Boolean Success { get; set; }
        public String Result { get; set; }
        public String Msg { get; set; }
    }

    public class CreateNoteResult
    {
        public int id { get; set; }
        public int value { get; set; }
    }
}
