/*
 * Tests that drive the Contact web service client through registration, login and logout, contact
 * synchronisation, password changes and its event-based async calls. Every test registers a fresh
 * account from NewAccount, so no test depends on accounts left by another test or an earlier run.
 * The SignIn and Person helpers build the request objects the calls take.
 */
using System;
using System.Threading;
using System.Web.Services.Protocols;
using FenreNex.WebServiceClient;
using Xunit;

namespace FenreNex.Tests
{
    /// <summary>
    /// The web service client against the server replacement (stubs/FenreNexServer), which
    /// .ci/run starts at the client's default address. In the wizard's collection, as one of its
    /// tests moves that address for a while.
    /// </summary>
    [Collection("Credentials")]
    public class WebServiceClientTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own Contact, and
        /// the Completed handlers added in the async test stay on that instance.
        /// </summary>
        private readonly Contact _client = new Contact();

        /// <summary>
        /// The default password "pw-1" is the one the login and password tests sign in with. The
        /// "N" format gives 32 hex digits, and the first 12 make up both the user name and the
        /// email's local part.
        /// </summary>
        internal static RegisterInfo NewAccount(string password = "pw-1")
        {
            string id = Guid.NewGuid().ToString("N").Substring(0, 12);
            return new RegisterInfo
            {
                UserName = "user" + id, Email = id + "@example.org", Password = password,
                FirstName = "Ann", LastName = "Lee", FolderId = string.Empty
            };
        }

        private static SubscriberInfo SignIn(RegisterInfo account, string password)
        {
            return new SubscriberInfo { Email = account.Email, Password = password, FolderId = string.Empty };
        }

        /// <summary>
        /// ItemKey is the email, so the change tests can tell which contact came back. Times are
        /// sent as round-trip "o" strings.
        /// </summary>
        private static AddInContact Person(string email, DateTime modified)
        {
            return new AddInContact
            {
                ItemKey = email, Email1Address = email, DisplayName = "Bob Jones", Gender = 1, RelationShipStrength = 3,
                Birthday = new DateTime(1980, 5, 17, 0, 0, 0, DateTimeKind.Utc).ToString("o"),
                LastModificationTime = modified.ToString("o")
            };
        }

        [Fact]
        public void Register_RefusesTakenNamesAndEmails()
        {
            RegisterInfo account = NewAccount();
            Assert.True(_client.IsValidUserName(account.UserName));
            Assert.True(_client.Register(account));

            // Once registered, the name counts as taken, and an empty name is refused as well.
            Assert.False(_client.IsValidUserName(account.UserName));
            Assert.False(_client.IsValidUserName(string.Empty));
            RegisterInfo sameName = NewAccount();
            sameName.UserName = account.UserName;
            Assert.False(_client.Register(sameName));
            RegisterInfo sameEmail = NewAccount();
            sameEmail.Email = account.Email;
            Assert.False(_client.Register(sameEmail));
        }

        [Fact]
        public void LoginAndLogout_GuardTheSession()
        {
            RegisterInfo account = NewAccount();
            _client.Register(account);

            // A wrong password gives back an empty string rather than a SOAP fault.
            Assert.Equal(string.Empty, _client.Login(SignIn(account, "wrong")));
            string authid = _client.Login(SignIn(account, "pw-1"));
            Assert.False(string.IsNullOrEmpty(authid));

            _client.Logout(authid);
            // After logout, the old authid makes calls fail with a SoapException, as an unknown id
            // does.
            Assert.ThrowsAny<SoapException>(() => _client.GetChanges(authid, DateTime.MinValue.ToString("o")));
            Assert.ThrowsAny<SoapException>(() => _client.Add("no-such-id", new AddInContact[0]));
        }

        [Fact]
        public void AddedContacts_ComeBackAsChangesSinceAGivenTime()
        {
            RegisterInfo account = NewAccount();
            _client.Register(account);
            string authid = _client.Login(SignIn(account, "pw-1"));
            var t1 = new DateTime(2026, 3, 1, 8, 0, 0, DateTimeKind.Utc);
            var t2 = t1.AddHours(5);

            _client.Add(authid, new[] { Person("bob@jonesco.com", t1), Person("amy@jonesco.com", t2) });
            // Bob changed at t1 and Amy at t2, which is t1 plus 5 hours. Since t1 minus 1 minute
            // both come back, and since t1 plus 1 minute only Amy does. Since t2 itself nothing
            // comes back, so a change must be strictly later than the given time.
            Assert.Equal(2, _client.GetChanges(authid, t1.AddMinutes(-1).ToString("o")).Length);
            AddInContact[] later = _client.GetChanges(authid, t1.AddMinutes(1).ToString("o"));
            Assert.Equal("amy@jonesco.com", Assert.Single(later).ItemKey);
            Assert.Equal(1, later[0].Gender);
            Assert.Equal(3, later[0].RelationShipStrength);
            Assert.Empty(_client.GetChanges(authid, t2.ToString("o")));

            // A newer copy replaces the kept one, an older one is dropped.
            AddInContact newer = Person("bob@jonesco.com", t2.AddHours(1));
            newer.JobTitle = "CTO";
            AddInContact older = Person("amy@jonesco.com", t1);
            older.JobTitle = "stale";
            // Bob's copy at t2 plus 1 hour is newer than the kept one, so it replaces it. Amy's
            // copy at t1 is older than her kept t2 copy, so it is dropped.
            _client.Add(authid, new[] { newer, older });
            AddInContact[] changes = _client.GetChanges(authid, t2.ToString("o"));
            Assert.Equal("CTO", Assert.Single(changes).JobTitle);
            // The dropped copy must not show up even over the widest range.
            Assert.DoesNotContain(_client.GetChanges(authid, t1.AddMinutes(-1).ToString("o")), c => c.JobTitle == "stale");
        }

        [Fact]
        public void ChangePassword_NeedsTheOldOne()
        {
            RegisterInfo account = NewAccount();
            _client.Register(account);

            Assert.False(_client.ChangePassword(SignIn(account, "wrong"), "pw-2"));
            Assert.True(_client.ChangePassword(SignIn(account, "pw-1"), "pw-2"));
            // After the change, the old password no longer signs in.
            Assert.Equal(string.Empty, _client.Login(SignIn(account, "pw-1")));
            Assert.NotEqual(string.Empty, _client.Login(SignIn(account, "pw-2")));
        }

        [Fact]
        public void AsyncCalls_ReportThroughTheirCompletedEvents()
        {
            RegisterInfo account = NewAccount();
            // An AutoResetEvent lets each Set release one WaitOne and then resets itself. Starting
            // each call only after the one before completes means IsValidUserName runs after
            // Register has finished, which is why it reports the name as taken.
            var done = new AutoResetEvent(false);
            bool registered = false, nameFree = true;
            string authid = null;
            // The handlers are attached before any call starts, so no completion can be missed.
            _client.RegisterCompleted += (s, e) => { registered = e.Result; done.Set(); };
            _client.IsValidUserNameCompleted += (s, e) => { nameFree = e.Result; done.Set(); };
            _client.LoginCompleted += (s, e) => { authid = e.Result; done.Set(); };

            _client.RegisterAsync(account);
            Assert.True(done.WaitOne(10000));
            _client.IsValidUserNameAsync(account.UserName);
            Assert.True(done.WaitOne(10000));
            _client.LoginAsync(SignIn(account, "pw-1"));
            Assert.True(done.WaitOne(10000));

            Assert.True(registered);
            Assert.False(nameFree);
            Assert.False(string.IsNullOrEmpty(authid));
            // Nothing waits for this logout to complete.
            _client.LogoutAsync(authid);
        }
    }
}
