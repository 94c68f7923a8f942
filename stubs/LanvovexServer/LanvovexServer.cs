/*
 * STAND-IN for the maker's account and cloud web server, which can't be had. It listens on this machine over HTTPS
 * (and plain HTTP on the same port, for the update download that the program asks for over http) and answers every
 * path the program calls, doing the work plainly from the requests:
 *   - accounts created through it (there is no built-in account); a login succeeds only with the account's own
 *     password and opens a session; notes kept per account and book; analytics events and crash reports kept;
 *   - the bookshelf from its folder books/: <id>.json (the book's fields), <id>.png (its cover), <id>.pagenames.json
 *     (EPUB page names), <id>.acsm (its fulfilment file);
 *   - the cloud drive (listing, download link, the file) from its folder drive/, the pages sent to the notebook kept
 *     per account, and a plain sign-in page in place of the cloud's OAuth pages, which lets a live session in;
 *   - the update check and the download of the newest update/<version>.exe.
 * Accounts, notes, events, reports and pages are kept in state.json; its certificate (self-signed, for localhost,
 * made at the first start) in localhost.pfx, with localhost.cer to trust it by.
 * Start: dotnet run --project stubs/LanvovexServer -- [port, default 8443] [data folder]
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace LanvovexServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var server = new LanvovexServer(args.Length > 1 ? args[1] : "LanvovexServerData");
            server.Start(args.Length > 0 ? int.Parse(args[0]) : 8443);
            Console.WriteLine("Lanvovex stand-in server on https://localhost:{0}/ with data in {1} (trust {2}); Ctrl+C stops it.",
                server.Port, server.Folder, Path.Combine(server.Folder, "localhost.cer"));
            Thread.Sleep(Timeout.Infinite);
        }
    }

    public class Account
    {
        public string UserId { get; set; }
        public string FullName { get; set; }
        public string Email { get; set; }
        public string PasswordHash { get; set; }
        public bool Oriented { get; set; }
    }

    /// <summary>What the server keeps between runs.</summary>
    public class State
    {
        public int LastId { get; set; }
        public List<Account> Accounts { get; set; } = new List<Account>();
        public List<JObject> Notes { get; set; } = new List<JObject>();
        public List<JObject> Events { get; set; } = new List<JObject>();
        public List<JObject> ErrorReports { get; set; } = new List<JObject>();
        public List<JObject> NotebookPages { get; set; } = new List<JObject>();
    }

    public class LanvovexServer
    {
        private class Session
        {
            public Account Account;
            public bool DriveSignedIn;
        }

        private class Request
        {
            public string Method, Host, Body;
            public string[] Segments;
            public Dictionary<string, string> Query = new Dictionary<string, string>();
        }

        private class Response
        {
            public int Status = 200;
            public string ContentType = "application/json";
            public byte[] Body = new byte[0];
            public Dictionary<string, string> Headers = new Dictionary<string, string>();

            public static Response Json(object value, int status = 200)
            {
                return new Response { Status = status, Body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value)) };
            }

            public static Response File(string path, string contentType)
            {
                return System.IO.File.Exists(path) ? new Response { ContentType = contentType, Body = System.IO.File.ReadAllBytes(path) } : NotFound;
            }

            public static Response Redirect(string location)
            {
                var response = new Response { Status = 302 };
                response.Headers["Location"] = location;
                return response;
            }

            public static Response Html(string text)
            {
                return new Response { ContentType = "text/html; charset=utf-8", Body = Encoding.UTF8.GetBytes("<html><body>" + WebUtility.HtmlEncode(text).Replace("\n", "<br/>") + "</body></html>") };
            }

            public static Response NotFound => Json(new { message = "Not found" }, 404);
            public static Response Unauthorized => Json(new { message = "No session" }, 401);
        }

        private readonly object m_lock = new object();
        private readonly State m_state;
        private readonly Dictionary<string, Session> m_sessions = new Dictionary<string, Session>();
        private readonly List<TcpListener> m_listeners = new List<TcpListener>();

        public string Folder { get; }
        public int Port { get; private set; }
        public X509Certificate2 Certificate { get; }

        /// <summary>The server's kept state: tests read the events and reports it received.</summary>
        public State State => m_state;

        public LanvovexServer(string folder)
        {
            Folder = Path.GetFullPath(folder);
            foreach (var sub in new[] { "books", "drive", "update" })
            {
                Directory.CreateDirectory(Path.Combine(Folder, sub));
            }
            var statePath = Path.Combine(Folder, "state.json");
            m_state = System.IO.File.Exists(statePath) ? JsonConvert.DeserializeObject<State>(System.IO.File.ReadAllText(statePath)) : new State();
            var pfxPath = Path.Combine(Folder, "localhost.pfx");
            if (!System.IO.File.Exists(pfxPath))
            {
                System.IO.File.WriteAllBytes(pfxPath, CreateCertificate());
            }
            Certificate = new X509Certificate2(pfxPath, "", X509KeyStorageFlags.Exportable);
            System.IO.File.WriteAllBytes(Path.Combine(Folder, "localhost.cer"), Certificate.Export(X509ContentType.Cert));
        }

        /// <summary>Listens on this machine's loopback addresses; port 0 takes a free one.</summary>
        public void Start(int port)
        {
            foreach (var address in new[] { IPAddress.Loopback, IPAddress.IPv6Loopback })
            {
                try
                {
                    var listener = new TcpListener(address, port);
                    listener.Start();
                    port = Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                    m_listeners.Add(listener);
                    Task.Run(() => Accept(listener));
                }
                catch (SocketException) when (m_listeners.Count > 0)
                {
                    // no IPv6 here
                }
            }
        }

        public void Stop()
        {
            m_listeners.ForEach(l => l.Stop());
        }

        private void Accept(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    var first = new byte[1];
                    if (client.Client.Receive(first, SocketFlags.Peek) == 1 && first[0] == 0x16)
                    {
                        // A TLS handshake: HTTPS
                        var ssl = new SslStream(stream);
                        ssl.AuthenticateAsServer(Certificate);
                        stream = ssl;
                    }
                    var request = ReadRequest(stream);
                    Response response;
                    try
                    {
                        lock (m_lock)
                        {
                            response = Handle(request);
                        }
                    }
                    catch (Exception ex) when (ex is JsonException || ex is FormatException || ex is ArgumentException)
                    {
                        response = Response.Json(new { message = ex.Message }, 400);
                    }
                    WriteResponse(stream, response, request.Method == "HEAD");
                    stream.Close();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Connection failed: " + ex.Message);
                }
            }
        }

        private static Request ReadRequest(Stream stream)
        {
            var head = new List<byte>();
            while (head.Count < 4 || head[head.Count - 1] != '\n' || head[head.Count - 3] != '\n')
            {
                int b = stream.ReadByte();
                if (b < 0)
                {
                    throw new IOException("Connection closed before the request's end");
                }
                head.Add((byte)b);
            }
            var lines = Encoding.UTF8.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            var headers = lines.Skip(1).Select(l => l.Split(new[] { ':' }, 2))
                .ToDictionary(p => p[0].Trim().ToLowerInvariant(), p => p.Length > 1 ? p[1].Trim() : "");
            var target = lines[0].Split(' ')[1];
            var query = target.Contains('?') ? target.Substring(target.IndexOf('?') + 1) : "";
            var path = target.Contains('?') ? target.Substring(0, target.IndexOf('?')) : target;
            var request = new Request
            {
                Method = lines[0].Split(' ')[0].ToUpperInvariant(),
                Host = headers.TryGetValue("host", out var host) ? host : "localhost",
                Segments = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray()
            };
            foreach (var pair in query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split(new[] { '=' }, 2)))
            {
                request.Query[Uri.UnescapeDataString(pair[0])] = pair.Length > 1 ? Uri.UnescapeDataString(pair[1].Replace('+', ' ')) : "";
            }
            var body = new byte[headers.TryGetValue("content-length", out var length) ? int.Parse(length) : 0];
            for (int read = 0; read < body.Length;)
            {
                int n = stream.Read(body, read, body.Length - read);
                if (n <= 0)
                {
                    throw new IOException("Connection closed inside the request's body");
                }
                read += n;
            }
            request.Body = Encoding.UTF8.GetString(body);
            return request;
        }

        private static void WriteResponse(Stream stream, Response response, bool headOnly)
        {
            var head = new StringBuilder();
            head.AppendFormat("HTTP/1.1 {0} {1}\r\n", response.Status, response.Status == 200 ? "OK" : response.Status == 302 ? "Found" : "Error");
            head.AppendFormat("Content-Type: {0}\r\nContent-Length: {1}\r\nConnection: close\r\n", response.ContentType, response.Body.Length);
            foreach (var header in response.Headers)
            {
                head.AppendFormat("{0}: {1}\r\n", header.Key, header.Value);
            }
            var bytes = Encoding.UTF8.GetBytes(head.Append("\r\n").ToString());
            stream.Write(bytes, 0, bytes.Length);
            if (!headOnly)
            {
                stream.Write(response.Body, 0, response.Body.Length);
            }
            stream.Flush();
        }

        private Response Handle(Request r)
        {
            var s = r.Segments;
            string Segment(int i) => i < s.Length ? s[i] : null;
            var route = (r.Method == "HEAD" ? "GET" : r.Method) + " " + string.Join("/", s.Take(2)).ToLowerInvariant();
            r.Query.TryGetValue("sid", out var sid);
            var session = sid != null && m_sessions.TryGetValue(sid, out var found) ? found : null;
            switch (route)
            {
                case "POST api/account":
                    return CreateAccount(JObject.Parse(r.Body));
                case "POST api/login":
                    return Login(JObject.Parse(r.Body));
                case "POST api/oriented":
                    if (session == null) return Response.Unauthorized;
                    session.Account.Oriented = true;
                    Save();
                    return Response.Json(new { message = "ok" });
                case "GET api/books":
                case "POST api/books":
                case "PUT api/books":
                case "DELETE api/books":
                    if (session == null) return Response.Unauthorized;
                    return Segment(2) == null ? BookList(session.Account) : Book(r, session.Account, int.Parse(s[2]), Segment(3), Segment(4));
                case "POST api/events":
                    foreach (var item in JArray.Parse(r.Body))
                    {
                        m_state.Events.Add(new JObject { ["kind"] = Segment(2), ["user"] = session?.Account.Email, ["event"] = item });
                    }
                    Save();
                    return Response.Json(new { message = "ok" });
                case "POST api/errorreport":
                    m_state.ErrorReports.Add(JObject.Parse(r.Body));
                    Save();
                    return Response.Json(new { message = "ok" });
                case "GET book/cover":
                    return Response.File(BookFile(int.Parse(s[2]), ".png"), "image/png");
                case "GET graphapi/auth":
                    if (session == null) return Response.Redirect("/graphAPI/authError/noDeviceSession");
                    session.DriveSignedIn = true;
                    return Response.Redirect("/graphAPI/authOK");
                case "GET graphapi/authok":
                    return Response.Html("Signed in to the cloud drive.");
                case "GET graphapi/autherror":
                    return Response.Html("Sign-in failed: " + Segment(2));
                case "GET graphapi/checkauth":
                    if (session == null || !session.DriveSignedIn) return Response.Unauthorized;
                    var names = session.Account.FullName.Split(new[] { ' ' }, 2);
                    return Response.Json(new { Expires = DateTimeOffset.UtcNow.AddHours(1), Username = session.Account.Email, GivenName = names[0], FamilyName = names.Length > 1 ? names[1] : "", UniqueId = session.Account.UserId });
                case "GET graphapi/getfiles":
                    if (session == null || !session.DriveSignedIn) return Response.Unauthorized;
                    return DriveListing(Segment(2));
                case "GET graphapi/getdownloadurl":
                    if (session == null || !session.DriveSignedIn) return Response.Unauthorized;
                    var file = DrivePath(s[2]);
                    return System.IO.File.Exists(file) ? Response.Json($"https://{r.Host}/graphapi/content/{s[2]}/{Uri.EscapeDataString(Path.GetFileName(file))}?sid={sid}") : Response.NotFound;
                case "GET graphapi/content":
                    if (session == null) return Response.Unauthorized;
                    var content = Response.File(DrivePath(s[2]), Path.GetExtension(s[3]).Equals(".pdf", StringComparison.OrdinalIgnoreCase) ? "application/pdf" : "application/epub+zip");
                    content.Headers["Content-Disposition"] = "attachment; filename=\"" + s[3] + "\"";
                    return content;
                case "POST graphapi/createlanvovexpage":
                    if (session == null || !session.DriveSignedIn) return Response.Unauthorized;
                    return CreateNotebookPage(r, session.Account, JObject.Parse(r.Body));
                case "GET notebook/page":
                    var page = m_state.NotebookPages.FirstOrDefault(p => (string)p["pageId"] == Segment(2));
                    return page == null ? Response.NotFound : Response.Html($"{page["section"]} / {page["pagename"]}\n\n{page["excerpt"]}\n\n{page["notetext"]}\n\n{page["citelink"]}");
                case "GET graphapi/dropauth":
                    if (session != null)
                    {
                        session.DriveSignedIn = false;
                        if (r.Query.TryGetValue("killSession", out var kill) && kill.Equals("true", StringComparison.OrdinalIgnoreCase))
                        {
                            m_sessions.Remove(sid);
                        }
                    }
                    return Response.Json(new { message = "Signed out of the cloud drive" });
                case "GET account/forgotpassword":
                    return Response.Html("The stand-in server resets no password: create another account.");
                case "GET winapp/version":
                    return UpdateCheck(r.Query.TryGetValue("current", out var current) ? current : "0.0");
                case "GET winapp/latest":
                    var latest = Updates().FirstOrDefault();
                    return latest == null ? Response.NotFound : Response.File(latest.Item2, "application/octet-stream");
                default:
                    return Response.NotFound;
            }
        }

        private Response CreateAccount(JObject body)
        {
            string fullName = (string)body["fullName"], email = (string)body["email"], password = (string)body["password"];
            string result = string.IsNullOrWhiteSpace(fullName) ? "FullNameInvalid"
                : email == null || !System.Text.RegularExpressions.Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$") ? "EmailInvalid"
                : password == null || password.Length < 8 ? "PasswordLength"
                : m_state.Accounts.Any(a => a.Email.Equals(email, StringComparison.OrdinalIgnoreCase)) ? "Exists"
                : "Success";
            if (result == "Success")
            {
                m_state.Accounts.Add(new Account { UserId = (++m_state.LastId).ToString(), FullName = fullName.Trim(), Email = email, PasswordHash = Hash(password) });
                Save();
            }
            var messages = new Dictionary<string, string>
            {
                ["Success"] = "Account created", ["FullNameInvalid"] = "Please give your full name",
                ["EmailInvalid"] = "Please give a valid e-mail address", ["PasswordLength"] = "The password must have at least 8 characters",
                ["Exists"] = "An account with this e-mail address exists already"
            };
            return Response.Json(new { Success = result == "Success", Result = result, Msg = messages[result] });
        }

        private Response Login(JObject body)
        {
            var account = m_state.Accounts.FirstOrDefault(a => a.Email.Equals((string)body["username"], StringComparison.OrdinalIgnoreCase));
            if (account == null || account.PasswordHash != Hash((string)body["password"] ?? ""))
            {
                return Response.Json(new { message = "Wrong e-mail address or password" }, 401);
            }
            var sessionId = Guid.NewGuid().ToString("N");
            m_sessions[sessionId] = new Session { Account = account };
            return Response.Json(new { sessionId, userid = account.UserId });
        }

        private string BookFile(int id, string suffix)
        {
            return Path.Combine(Folder, "books", id + suffix);
        }

        private Response BookList(Account account)
        {
            var books = new List<JObject>();
            foreach (var path in Directory.GetFiles(Path.Combine(Folder, "books"), "*.json").Where(p => !p.EndsWith(".pagenames.json")))
            {
                var book = JObject.Parse(System.IO.File.ReadAllText(path));
                book["id"] = int.Parse(Path.GetFileNameWithoutExtension(path));
                books.Add(book);
            }
            return Response.Json(new { total = books.Count, username = account.FullName, userid = account.UserId, books = books.OrderBy(b => (int)b["id"]) });
        }

        private Response Book(Request r, Account account, int bookId, string part, string noteId)
        {
            if (!System.IO.File.Exists(BookFile(bookId, ".json")))
            {
                return Response.NotFound;
            }
            if (part == "fulfillment" && r.Method == "GET")
            {
                return Response.File(BookFile(bookId, ".acsm"), "application/vnd.adobe.adept+xml");
            }
            if (part == "pagenames" && r.Method == "GET")
            {
                return Response.File(BookFile(bookId, ".pagenames.json"), "application/json");
            }
            if (part != "notes")
            {
                return Response.NotFound;
            }
            var notes = m_state.Notes.Where(n => (string)n["user"] == account.Email && (int)n["book"] == bookId).ToList();
            if (noteId == null && r.Method == "GET")
            {
                return Response.Json(notes);
            }
            if (noteId == null && r.Method == "POST")
            {
                var note = JObject.Parse(r.Body);
                note["id"] = ++m_state.LastId;
                note["user"] = account.Email;
                note["book"] = bookId;
                m_state.Notes.Add(note);
                Save();
                return Response.Json(new { id = (int)note["id"] });
            }
            var existing = notes.FirstOrDefault(n => noteId != null && (int)n["id"] == int.Parse(noteId));
            if (existing == null)
            {
                return Response.NotFound;
            }
            if (r.Method == "PUT")
            {
                var changed = JObject.Parse(r.Body);
                changed["id"] = existing["id"];
                changed["user"] = account.Email;
                changed["book"] = bookId;
                m_state.Notes[m_state.Notes.IndexOf(existing)] = changed;
            }
            else if (r.Method == "DELETE")
            {
                m_state.Notes.Remove(existing);
            }
            else
            {
                return Response.NotFound;
            }
            Save();
            return Response.Json(new { message = "ok" });
        }

        /// <summary>A drive item's id is its path under drive/, base64url-encoded.</summary>
        private string DrivePath(string id)
        {
            var relative = id == null ? "" : Encoding.UTF8.GetString(Convert.FromBase64String(id.Replace('-', '+').Replace('_', '/') + new string('=', (4 - id.Length % 4) % 4)));
            var root = Path.Combine(Folder, "drive");
            var full = Path.GetFullPath(Path.Combine(root, relative));
            if (!full.StartsWith(root))
            {
                throw new ArgumentException("Outside the drive: " + relative);
            }
            return full;
        }

        private string DriveId(string path)
        {
            var relative = path.Substring(Path.Combine(Folder, "drive").Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/');
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(relative)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private Response DriveListing(string folderId)
        {
            var folder = DrivePath(folderId == "__root__" ? null : folderId);
            if (!Directory.Exists(folder))
            {
                return Response.NotFound;
            }
            var items = Directory.GetDirectories(folder).Select(d => new JObject
            {
                ["name"] = Path.GetFileName(d), ["id"] = DriveId(d), ["size"] = 0,
                ["createdDateTime"] = Directory.GetCreationTimeUtc(d), ["lastModifiedDateTime"] = Directory.GetLastWriteTimeUtc(d),
                ["folder"] = new JObject { ["childCount"] = Directory.GetFileSystemEntries(d).Length }
            }).Concat(Directory.GetFiles(folder).Select(f => new JObject
            {
                ["name"] = Path.GetFileName(f), ["id"] = DriveId(f), ["size"] = new FileInfo(f).Length,
                ["createdDateTime"] = System.IO.File.GetCreationTimeUtc(f), ["lastModifiedDateTime"] = System.IO.File.GetLastWriteTimeUtc(f),
                ["file"] = new JObject()
            }));
            return Response.Json(new { value = items });
        }

        private Response CreateNotebookPage(Request r, Account account, JObject note)
        {
            var pageId = Guid.NewGuid().ToString("N");
            note["pageId"] = pageId;
            note["user"] = account.Email;
            m_state.NotebookPages.Add(note);
            Save();
            var section = Uri.EscapeDataString((string)note["section"] ?? "Notes");
            var name = Uri.EscapeDataString((string)note["pagename"] ?? pageId);
            var webUrl = $"https://{r.Host}/notebook/page/{pageId}";
            return Response.Json(new
            {
                links = new
                {
                    oneNoteClientUrl = new { href = $"onenote:https://{r.Host}/notebook/{account.UserId}/{section}.one#{name}&section-id={account.UserId}&page-id={pageId}&end" },
                    oneNoteWebUrl = new { href = webUrl }
                }
            });
        }

        /// <summary>The installers in update/, named by their version, newest first.</summary>
        private IEnumerable<Tuple<Version, string>> Updates()
        {
            return Directory.GetFiles(Path.Combine(Folder, "update"), "*.exe")
                .Select(f => Version.TryParse(Path.GetFileNameWithoutExtension(f), out var v) ? Tuple.Create(v, f) : null)
                .Where(t => t != null).OrderByDescending(t => t.Item1);
        }

        private Response UpdateCheck(string current)
        {
            var latest = Updates().FirstOrDefault();
            if (latest == null || !Version.TryParse(current, out var currentVersion) || latest.Item1 <= currentVersion)
            {
                return Response.Json(new { UpdateAvailable = false, SummaryMessage = "The program is up to date", Priority = 0 });
            }
            var version = latest.Item1.ToString();
            return Response.Json(new
            {
                UpdateAvailable = true, SummaryMessage = "Version " + version + " is available", Priority = 0,
                NewVersion = new
                {
                    Name = "Version " + version, Version = version, ReleaseDate = System.IO.File.GetLastWriteTimeUtc(latest.Item2), Priority = 0,
                    ChangeLog = "Version " + version, Description = "Version " + version, Summary = "Version " + version,
                    VersionValue = latest.Item1.Major * 1000000 + latest.Item1.Minor * 10000 + Math.Max(latest.Item1.Build, 0)
                }
            });
        }

        private static string Hash(string password)
        {
            using (var sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(password)));
            }
        }

        private void Save()
        {
            System.IO.File.WriteAllText(Path.Combine(Folder, "state.json"), JsonConvert.SerializeObject(m_state, Formatting.Indented));
        }

        /// <summary>A self-signed certificate for localhost, as PKCS#12 bytes with an empty password.</summary>
        private static byte[] CreateCertificate()
        {
            var random = new SecureRandom();
            var keys = new RsaKeyPairGenerator();
            keys.Init(new KeyGenerationParameters(random, 2048));
            var pair = keys.GenerateKeyPair();
            var name = new X509Name("CN=localhost");
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.ProbablePrime(120, random));
            generator.SetIssuerDN(name);
            generator.SetSubjectDN(name);
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(5));
            generator.SetPublicKey(pair.Public);
            generator.AddExtension(X509Extensions.SubjectAlternativeName, false,
                new GeneralNames(new[] { new GeneralName(GeneralName.DnsName, "localhost"), new GeneralName(GeneralName.IPAddress, "127.0.0.1") }));
            generator.AddExtension(X509Extensions.ExtendedKeyUsage, false, new ExtendedKeyUsage(KeyPurposeID.id_kp_serverAuth));
            var certificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", pair.Private, random));
            var store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry("localhost", new AsymmetricKeyEntry(pair.Private), new[] { new X509CertificateEntry(certificate) });
            using (var stream = new MemoryStream())
            {
                store.Save(stream, new char[0], random);
                return stream.ToArray();
            }
        }
    }
}
