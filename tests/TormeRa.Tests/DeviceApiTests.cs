using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using TormeRa.Infractructure;
using TormeRa.Lanvovex;
using TormeRa.Pages;
using TormeRa.Settings;
using Xunit;

namespace TormeRa.Tests
{
    /// <summary>
    /// The stand-in server on a free port of this machine, with its data in a temporary folder; DeviceApi points at it
    /// and trusts its certificate (and only it, besides the certificates trusted anyway).
    /// </summary>
    public sealed class StandInServer : IDisposable
    {
        private readonly string m_userId = PersistentSettings.Instance.LanvovexUserId;
        private readonly string m_password = PersistentSettings.Instance.LanvovexPassword;

        public LanvovexServer.LanvovexServer Server { get; }

        public StandInServer()
        {
            Server = new LanvovexServer.LanvovexServer(Path.Combine(Path.GetTempPath(), "lanvovex-" + Guid.NewGuid().ToString("N")));
            Server.Start(0);
            var thumbprint = Server.Certificate.GetCertHashString();
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                errors == SslPolicyErrors.None || certificate.GetCertHashString() == thumbprint;
            DeviceApi.Host = "localhost:" + Server.Port;
        }

        /// <summary>
        /// Creates an account through DeviceApi and stores its credentials as sign-in does.
        /// </summary>
        public void SignInNewAccount(string password = "password1")
        {
            var email = Guid.NewGuid().ToString("N") + "@mail.example";
            Assert.Equal(CreateAccountResult.Success, DeviceApi.CreateAccount("Ann Reader", email, password).Item1);
            PersistentSettings.Instance.LanvovexUserId = email;
            PersistentSettings.Instance.LanvovexPassword = password;
        }

        public void Dispose()
        {
            Server.Stop();
            PersistentSettings.Instance.LanvovexUserId = m_userId;
            PersistentSettings.Instance.LanvovexPassword = m_password;
            ServicePointManager.ServerCertificateValidationCallback = null;
            Directory.Delete(Server.Folder, true);
        }
    }

    public class DeviceApiTests : IClassFixture<StandInServer>
    {
        private readonly StandInServer m_standIn;

        public DeviceApiTests(StandInServer standIn)
        {
            m_standIn = standIn;
        }

        [Fact]
        public void CreatedAccountLogsInAndWrongPasswordIsRefused()
        {
            var statuses = new List<bool>();
            Action<object, bool> onChange = (sender, valid) => statuses.Add(valid);
            DeviceApi.LoginStatusChanged += onChange;
            try
            {
                m_standIn.SignInNewAccount();
                Assert.True(DeviceApi.Login());
                Assert.NotNull(DeviceApi.CurrentSessionId);
                Assert.True(DeviceApi.IsConnected);

                var again = DeviceApi.CreateAccount("Ann Reader", PersistentSettings.Instance.LanvovexUserId, "password2");
                Assert.Equal(CreateAccountResult.Exists, again.Item1);
                Assert.False(string.IsNullOrEmpty(again.Item2));

                PersistentSettings.Instance.LanvovexPassword = "password2";
                Assert.False(DeviceApi.Login());
                Assert.Null(DeviceApi.CurrentSessionId);
                Assert.Null(DeviceApi.GetUserBooks());

                PersistentSettings.Instance.LanvovexPassword = "password1";
                Assert.True(DeviceApi.Login());
                Assert.Equal(new[] { false, true }, statuses);
            }
            finally
            {
                DeviceApi.LoginStatusChanged -= onChange;
            }
        }

        [Theory]
        [InlineData("", "x@mail.example", "password1", CreateAccountResult.FullNameInvalid)]
        [InlineData("Ann Reader", "no address", "password1", CreateAccountResult.EmailInvalid)]
        [InlineData("Ann Reader", "y@mail.example", "short", CreateAccountResult.PasswordLength)]
        public void AccountCreationRefusalsComeBackAsTheirResult(string name, string email, string password, CreateAccountResult expected)
        {
            Assert.Equal(expected, DeviceApi.CreateAccount(name, email, password).Item1);
        }

        [Fact]
        public void NotesAreCreatedChangedDeletedAndReadBackPerBook()
        {
            m_standIn.SignInNewAccount();
            File.WriteAllText(Path.Combine(m_standIn.Server.Folder, "books", "5.json"), "{\"title\":\"Notes\",\"format\":\"epub\"}");
            File.WriteAllText(Path.Combine(m_standIn.Server.Folder, "books", "6.json"), "{\"title\":\"Other\",\"format\":\"epub\"}");
            var book = new LanvovexBook { id = 5 };
            var other = new LanvovexBook { id = 6 };

            // A local row keeps its time as .NET ticks; the server keeps Unix seconds.
            string ticks = new DateTime(2024, 3, 1, 12, 0, 0, DateTimeKind.Utc).Ticks.ToString();
            var first = new LanvovexNote { noteText = "first", colour = "FF0000", startPosCfi = "/6/4", time = ticks };
            var second = new LanvovexNote { noteText = "second", colour = "00FF00", time = ticks };
            first.id = int.Parse(DeviceApi.CreateNote(book, first));
            second.id = int.Parse(DeviceApi.CreateNote(book, second));
            Assert.NotNull(DeviceApi.CreateNote(other, new LanvovexNote { noteText = "elsewhere", time = ticks }));

            first.noteText = "changed";
            Assert.True(DeviceApi.UpdateNote(book, first));
            Assert.True(DeviceApi.DeleteNote(book, second));
            Assert.False(DeviceApi.DeleteNote(book, second));

            var notes = DeviceApi.GetNotes(book);
            var note = Assert.Single(notes);
            Assert.Equal(first.id, note.id);
            Assert.Equal("changed", note.noteText);
            Assert.Equal("/6/4", note.startPosCfi);
            Assert.Equal(5, note.book);
            Assert.Equal("1709294400", note.time);
            Assert.Equal(ticks, first.time);
        }

        [Fact]
        public void EventsSentAreKeptByTheServer()
        {
            m_standIn.SignInNewAccount();
            int before = m_standIn.Server.State.Events.Count;

            DeviceApi.SendEvents("log", Newtonsoft.Json.JsonConvert.SerializeObject(new[]
            {
                new LanvovexEventPageRead { book = 5, page = 1, width = 800, timestamp = 1000 },
                new LanvovexEventPageRead { book = 5, page = 2, width = 800, timestamp = 1060 }
            }));
            DeviceApi.SendEvents("events", "[{\"action\":\"copy\",\"category\":\"reader\"}]");

            var events = m_standIn.Server.State.Events.Skip(before).ToList();
            Assert.Equal(new[] { "log", "log", "events" }, events.Select(e => (string)e["kind"]));
            Assert.Equal(2, (int)events[1]["event"]["page"]);
            Assert.All(events, e => Assert.Equal(PersistentSettings.Instance.LanvovexUserId, (string)e["user"]));
        }

        [Fact]
        public void BookListComesFromTheServer()
        {
            m_standIn.SignInNewAccount();
            File.WriteAllText(Path.Combine(m_standIn.Server.Folder, "books", "12.json"),
                "{\"resourceid\":\"urn:uuid:12\",\"title\":\"A PDF\",\"creator\":\"Ann Author\",\"format\":\"PDF\",\"bookexpiry\":\"2030-01-02T00:00:00Z\"}");

            var list = DeviceApi.GetUserBooks();

            Assert.Equal("Ann Reader", list.username);
            Assert.Equal(list.books.Count, list.total);
            var book = list.books.Single(b => b.id == 12);
            Assert.Equal("urn:uuid:12", book.resourceid);
            Assert.Equal("Ann Author", book.creator);
            Assert.True(book.IsPdf);
            Assert.Equal(new DateTime(2030, 1, 2), book.bookexpiry.Value.ToUniversalTime().Date);
        }

        [Fact]
        public void CallLogsInAgainWhenTheServerNoLongerKnowsTheSession()
        {
            m_standIn.SignInNewAccount();
            Assert.True(DeviceApi.Login());
            var oldSession = DeviceApi.CurrentSessionId;
            var restarted = new LanvovexServer.LanvovexServer(m_standIn.Server.Folder);
            restarted.Start(0);
            DeviceApi.Host = "localhost:" + restarted.Port;
            try
            {
                Assert.NotNull(DeviceApi.GetUserBooks());
                Assert.NotEqual(oldSession, DeviceApi.CurrentSessionId);
            }
            finally
            {
                restarted.Stop();
                DeviceApi.Host = "localhost:" + m_standIn.Server.Port;
            }
        }

        [Fact]
        public void ErrorReportIsSent()
        {
            var report = new LanvovexErrorReport { ReportId = "krwin-20260101-1200-123456", ErrorSummary = "NullReferenceException @ Open", DateTimeUtc = DateTime.UtcNow };

            Assert.True(DeviceApi.SendErrorReport(report));

            Assert.Contains(m_standIn.Server.State.ErrorReports, r => (string)r["ReportId"] == report.ReportId && (string)r["ErrorSummary"] == report.ErrorSummary);
        }
    }
}
