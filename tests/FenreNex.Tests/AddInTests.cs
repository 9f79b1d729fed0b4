/*
 * Drives the add-in's Mgr, ContactViewModel, SignatureScanner and Facebook provider against an
 * in-memory Outlook and the contact server, which the Contact web client reaches. xUnit builds a
 * new instance for each test and calls Dispose after it, so each test gets its own Application
 * with its own Contacts and Inbox folders. Connected brings up a Mgr as far as this runtime allows
 * and hands back its Preferences. Call then runs Mgr's private thread and event methods by
 * reflection, one step at a time and in the order each test needs. Offered lists what a model
 * would propose to sync and registers the model so that Dispose cleans it up.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Facebook.BindingHelper;
using FenreNex.Core;
using FenreNex.Plugin;
using FenreNex.WebServiceClient;
using Microsoft.Office.Interop.Outlook;
using Xunit;

namespace FenreNex.Tests
{
    /// <summary>
    /// The add-in's own logic under Mono, against the Outlook stand-in; its windows and its start
    /// inside Outlook don't run here. Mgr signs in with the stored Credentials, which the setup
    /// wizard's tests also write.
    /// </summary>
    [Collection("Credentials")]
    public class AddInTests : IDisposable
    {
        /// <summary>
        /// Non-public instance members of Mgr, which the tests reach by reflection to do what
        /// Outlook and Mgr's own startup would otherwise do.
        /// </summary>
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        private readonly List<ContactViewModel> _models = new List<ContactViewModel>();
        /// <summary>
        /// The Preferences of every Mgr that Connected built. Dispose resets them so that a time or
        /// switch set by one test does not carry into the next.
        /// </summary>
        private readonly List<Preferences> _settings = new List<Preferences>();
        private readonly Application _outlook = new Application();
        /// <summary>
        /// The items of this test's own Contacts folder. NewContact adds to it, and Connected
        /// points Mgr at it.
        /// </summary>
        private readonly Items _contacts;

        public AddInTests()
        {
            _contacts = _outlook.GetNamespace("MAPI").GetDefaultFolder(OlDefaultFolders.olFolderContacts).Items;
        }

        /// <summary>A picture file: a dark disc on white, or the same inverted.</summary>
        private static string Picture(bool inverted)
        {
            // GetTempFileName creates an empty .tmp file and the PNG is written over it. The
            // extension does not matter to AddPicture here, which just reads the bytes.
            string path = Path.GetTempFileName();
            using (var bitmap = new Bitmap(48, 48))
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.Clear(inverted ? Color.Black : Color.White);
                // Inverting swaps both colours, background and disc, which is what makes the two
                // pictures differ when the server-form test compares them.
                g.FillEllipse(inverted ? Brushes.White : Brushes.Black, 4, 4, 30, 30);
                bitmap.Save(path, ImageFormat.Png);
            }
            return path;
        }

        private ContactItem NewContact(string fullName, string email)
        {
            // NewContact never calls Save itself. Tests call Save where Mgr or a folder event has
            // to see the contact.
            var contact = (ContactItem)_contacts.Add(OlItemType.olContactItem);
            contact.FullName = fullName;
            contact.Email1Address = email;
            return contact;
        }

        /// <summary>
        /// Mgr as Outlook connects it at startup, signed in as a new account of the server
        /// replacement. Of OnStartupComplete only what Mono can run is done: the Contacts folder
        /// and the sync threads.
        /// </summary>
        private Mgr Connected(out Preferences settings)
        {
            // A fresh account for each call, so the server starts with no contacts for it and
            // OnServer sees only this test's uploads. Credentials must name that account before
            // OnConnection and the sync threads run.
            RegisterInfo account = WebServiceClientTests.NewAccount();
            Assert.True(new Contact().Register(account));
            Credentials.Email = account.Email;
            Credentials.Password = account.Password;

            var mgr = new Mgr();
            Array custom = new object[0];
            mgr.OnConnection(_outlook, Extensibility.ext_ConnectMode.ext_cm_Startup, null, ref custom);
            typeof(Mgr).GetProperty("Contacts", Private).SetValue(mgr, _contacts);
            typeof(Mgr).GetField("_working", Private).SetValue(mgr, true);
            Call(mgr, "CreateThreads");
            // Read back so that the test can set the times and switches Mgr's threads consult, and
            // so that Dispose can reset them.
            settings = (Preferences)typeof(Mgr).GetField("_settings", Private).GetValue(mgr);
            _settings.Add(settings);
            return mgr;
        }

        /// <summary>What one of Mgr's threads or events runs.</summary>
        private static void Call(Mgr mgr, string method, params object[] args)
        {
            // Invoke wraps anything the method throws in a TargetInvocationException. A ref
            // parameter, such as OnItemSend's cancel flag, takes its value from args and writes
            // its result back there.
            typeof(Mgr).GetMethod(method, Private).Invoke(mgr, args);
        }

        private static AddInContact[] OnServer()
        {
            var client = new Contact();
            // Signs in as the current user and asks for changes since DateTime.MinValue, whose "o"
            // form is 0001-01-01T00:00:00.0000000, so that any contact with a later modification
            // time comes back.
            return client.GetChanges(client.Login(WebClientHelpers.GetInfoForCurrentUser()), DateTime.MinValue.ToString("o"));
        }

        /// <summary>
        /// Disposing the models deletes the picture files they wrote; the settings that Mgr saved
        /// go back to their defaults.
        /// </summary>
        public void Dispose()
        {
            _models.ForEach(m => m.Dispose());
            _settings.ForEach(s => s.Reset());
        }

        private string[] Offered(ContactViewModel model)
        {
            _models.Add(model);
            // A field is offered when CanSync is true. Names come back in the model's field order,
            // which the tests compare exactly.
            return model.Fields.Where(f => f.CanSync).Select(f => f.FieldName).ToArray();
        }

        [Fact]
        public void OutlookContact_GoesToTheServerFormAndBack()
        {
            ContactItem bob = NewContact("Bob Jones", "Bob.Jones@JonesCo.com");
            bob.JobTitle = "CTO";
            bob.Gender = OlGender.olMale;
            bob.Birthday = new DateTime(1980, 5, 17);
            bob.BusinessTelephoneNumber = "312-555-0100";
            // A text user property holding "3", which the server form carries as a number.
            bob.UserProperties.Add("RelationShipStrength", OlUserPropertyType.olText, false, Missing.Value).Value = "3";
            string picture = Picture(false);
            bob.AddPicture(picture);
            bob.Save();

            // The server form lowercases the address into ItemKey and sends Gender as OlGender's
            // number, where olMale is 2. It parses the text property, leaves the unset Anniversary
            // (the 4501-01-01 no-date value) null, and sends Birthday as a UTC round-trip string.
            AddInContact server = ServerInteractionHelpers.GetAddInContact(bob);
            Assert.Equal("bob.jones@jonesco.com", server.ItemKey);
            Assert.Equal("Bob Jones", server.DisplayName);
            Assert.Equal(2, server.Gender);
            Assert.Equal(3, server.RelationShipStrength);
            Assert.Null(server.Anniversary);
            // Local midnight of 17 May 1980 comes back as its UTC instant, so the expected value
            // moves with the machine's offset, for example to 16 May 22:00 under +2 hours.
            Assert.Equal(new DateTime(1980, 5, 17).ToUniversalTime(),
                         DateTime.Parse(server.Birthday, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind));
            Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(picture)), server.Picture);
            Assert.Equal(bob.LastModificationTime.ToUniversalTime(), server.GetLastModificationTime());

            // A second contact with no name and the address in different case, so the name, title
            // and every other field the server form carries are empty on it.
            ContactItem copy = NewContact(null, "bob.jones@jonesco.com");
            var model = new ContactViewModel(server, copy, null);
            Assert.Contains("Photo", Offered(model));
            model.SyncAllFields();
            Assert.Equal("Bob", copy.FirstName);
            Assert.Equal("CTO", copy.JobTitle);
            Assert.Equal(OlGender.olMale, copy.Gender);
            Assert.Equal(new DateTime(1980, 5, 17), copy.Birthday);
            // The server form has no Anniversary, so the copy keeps Outlook's no-date value.
            Assert.Equal(new DateTime(4501, 1, 1), copy.Anniversary);
            Assert.True(copy.HasPicture);

            // Once copied nothing is left to offer: equal pictures compare equal through ImageUtils.
            Assert.Empty(Offered(new ContactViewModel(server, copy, null)));
            // The inverted picture no longer matches the copy's, so Photo becomes the one field
            // offered again.
            server.Picture = Convert.ToBase64String(File.ReadAllBytes(Picture(true)));
            Assert.Equal(new[] { "Photo" }, Offered(new ContactViewModel(server, copy, null)));
        }

        [Fact]
        public void Signature_OffersOnlyWhatDiffersFromTheContact()
        {
            // The letter's text comes from SignatureScannerTests.Letter. Scan turns it into the
            // Signature that the model compares with john.
            var scanner = new SignatureScanner
            {
                MailItem = new MailItem { SenderName = "John Smith", SenderEmailAddress = "john.smith@acmewidgets.com", Body = SignatureScannerTests.Letter }
            };
            scanner.Scan();
            ContactItem john = NewContact("John Smith", "john.smith@acmewidgets.com");
            // Both numbers are set before the model is built. The business number is not among the
            // offered fields, while the cell number is.
            john.BusinessTelephoneNumber = "217.555.0142";
            john.MobileTelephoneNumber = "217 555 0100";

            var model = new ContactViewModel(scanner.Signature, john, new Mgr());
            Assert.Equal("John Smith <john.smith@acmewidgets.com>", model.ContactName);
            Assert.Equal(new[] { "Job Title", "Company Name", "Web Page", "Business Address", "Business Fax", "Cell Phone" },
                         Offered(model));

            model.Fields.Single(f => f.FieldName == "Cell Phone").Sync();
            Assert.Equal("(217) 555-0199", john.MobileTelephoneNumber);
            // Syncing a single field is enough to mark the model Dirty.
            Assert.True(model.Dirty);
            model.SyncAllFields();
            Assert.Equal("Senior Sales Manager", john.JobTitle);
            // The business number was never offered, and SyncAllFields leaves it in its dotted
            // form.
            Assert.Equal("217.555.0142", john.BusinessTelephoneNumber);
            Assert.Empty(Offered(model));

            // The Migration window's Save all saves the changed contact.
            new MigrationViewModel(new ObservableCollection<ContactViewModel> { model }, _contacts, true).SaveChanges();
            Assert.Contains(john, _contacts.Cast<object>());
        }

        [Fact]
        public void Mgr_UploadsEveryContactFirstThenWhatChanged()
        {
            Preferences settings;
            Mgr mgr = Connected(out settings);
            NewContact("Bob Jones", "Bob.Jones@JonesCo.com").Save();
            // Set outright rather than left to the default, so that Bob, saved just above, is
            // later than the last send.
            settings.LastSendToServerTime = DateTime.MinValue;

            // The first send uploads Bob. Since the account is new, the server then holds that one
            // contact only.
            Call(mgr, "InitialSendToServer");
            Assert.Equal("bob.jones@jonesco.com", Assert.Single(OnServer()).ItemKey);

            // Amy is saved after the first send, so SendToServerOnce picks her up as a change. Bob
            // stays on the server, and OnServer's order is not fixed, hence the sort by key.
            NewContact("Amy Jones", "amy@jonesco.com").Save();
            Call(mgr, "SendToServerOnce");
            Assert.Equal(new[] { "amy@jonesco.com", "bob.jones@jonesco.com" }, OnServer().Select(c => c.ItemKey).OrderBy(k => k));
        }

        [Fact]
        public void Mgr_AppliesAndSavesServerChangesSilently()
        {
            Preferences settings;
            Mgr mgr = Connected(out settings);
            ContactItem priya = NewContact("Priya Natarajan", "priya@blueharbor.com");
            priya.JobTitle = "Operations Manager";
            priya.Save();
            // Another computer of the user's changed her title on the server.
            AddInContact changed = ServerInteractionHelpers.GetAddInContact(priya);
            changed.JobTitle = "Chief Operating Officer";
            // One minute past now, in UTC round-trip form, which is later than Priya's Save just
            // above, so the server copy is the newer one.
            changed.LastModificationTime = DateTime.UtcNow.AddMinutes(1).ToString("o");
            var client = new Contact();
            client.Add(client.Login(WebClientHelpers.GetInfoForCurrentUser()), new[] { changed });
            var saved = new List<object>();
            // Hooked after Priya's own Save, so only a save made by Mgr lands in saved.
            _contacts.ItemChange += saved.Add;
            settings.AutomaticallyApplyServerChanges = true;
            // MinValue makes every change on the server count as new to Mgr.
            settings.LastGetFromServerTime = DateTime.MinValue;

            Call(mgr, "GetFromServerOnce");
            // Exactly one save, and of the same Outlook object rather than of a new contact.
            Assert.Same(priya, Assert.Single(saved));
            Assert.Equal("Chief Operating Officer", priya.JobTitle);
        }

        [Fact]
        public void Mgr_AddsTheFooterOnceBeforeTheClosingTags()
        {
            Preferences settings;
            Mgr mgr = Connected(out settings);
            var mail = new MailItem { HTMLBody = "<html><body><p>Hi Bob</p></body></html>" };

            // The same mail is sent twice, so the second call must find the footer already there
            // and leave the body alone. The footer goes just before </body>, after <p>Hi Bob</p>,
            // with a <br> ahead of it. The false is the ref Cancel argument. AddFooterLine is on
            // by default, as the Preferences test asserts.
            Call(mgr, "OnItemSend", mail, false);
            Call(mgr, "OnItemSend", mail, false);
            Assert.Equal("<html><body><p>Hi Bob</p><br><I><p><font size=\"1\" face=\"verdana\" color=\"gray\">" +
                         "FenreNex keeps my business contacts updated</font></p></I></body></html>", mail.HTMLBody);
        }

        [Fact]
        public void Mgr_SilentScanSavesKnownAndNewSenders()
        {
            Preferences settings;
            Mgr mgr = Connected(out settings);
            ContactItem priya = NewContact("Priya Natarajan", "priya@blueharbor.com");
            priya.Save();
            // The Inbox of the same Application. The mails are saved there for the scan to read.
            Items inbox = _outlook.GetNamespace("MAPI").GetDefaultFolder(OlDefaultFolders.olFolderInbox).Items;
            foreach (string[] sender in new[]
            {
                new[] { "Priya Natarajan", "priya@blueharbor.com", "Director of Operations\nBlue Harbor Logistics Inc.\nOffice: (415) 555-0110\nCell: (415) 555-0188" },
                new[] { "Omar Haddad", "omar.haddad@cedarworks.com", "Project Manager\nCedar Works Inc.\nPhone: (503) 555-0120\nFax: (503) 555-0121" }
            })
            {
                var mail = (MailItem)inbox.Add(OlItemType.olMailItem);
                mail.SenderName = sender[0];
                mail.SenderEmailAddress = sender[1];
                // Each body ends with the sender's name and then the signature lines. For example:
                // Best regards, Priya Natarajan, Director of Operations, Blue Harbor Logistics
                // Inc., then her office and cell numbers, each on its own line.
                mail.Body = "Hello,\n\nThe quote is attached.\n\nBest regards,\n" + sender[0] + "\n" + sender[2] + "\n";
                mail.Save();
            }
            var added = new List<object>();
            var changed = new List<object>();
            _contacts.ItemAdd += added.Add;
            // Hooked after Priya and the mails are saved, so these lists hold only what the scan
            // saves.
            _contacts.ItemChange += changed.Add;
            settings.AutomaticallyApplyScannerChanges = true;
            // Together with the switch above, this lets the scan take both mails and save what it
            // finds in this one call.
            settings.LastScanTime = DateTime.MinValue;

            // Under Mono the scan ends in NotImplementedException after the saves, when it posts
            // the clearing of its own-change flag with a priority.
            Record.Exception(() => Call(mgr, "ScanSignatures"));
            Assert.Same(priya, Assert.Single(changed));
            Assert.Equal("Director of Operations", priya.JobTitle);
            // The Cell line of her signature gives the mobile number.
            Assert.Equal("(415) 555-0188", priya.MobileTelephoneNumber);
            var omar = (ContactItem)Assert.Single(added);
            // Looking up the address in different case gives back the contact the scan added, not
            // a second one.
            Assert.Same(omar, mgr.CreateAddNewContact("Omar.Haddad@cedarworks.com"));
            Assert.Equal("Project Manager", omar.JobTitle);
            Assert.Equal("Cedar Works Inc.", omar.CompanyName);
            Assert.Equal("(503) 555-0121", omar.BusinessFaxNumber);
        }

        [Fact]
        public void Mgr_ConnectedAfterOutlookStarted_StartsItself()
        {
            var mgr = new Mgr();
            Array custom = new object[0];

            // Under Mono the start stops at the toolbar's picture (olepro32.dll), after the
            // Contacts folder is hooked.
            Record.Exception(() => mgr.OnConnection(_outlook, Extensibility.ext_ConnectMode.ext_cm_AfterStartup, null, ref custom));
            // Contacts points at this Application's Contacts items whether or not the rest of the
            // start threw.
            Assert.Same(_contacts, mgr.Contacts);
        }

        [Fact]
        public void FacebookFriend_OffersBirthdayButNoUnreachablePicture()
        {
            ContactItem ann = NewContact("Ann Lee", "ann@example.org");
            // The picture sits on loopback port 1, where nothing normally listens, so it cannot be
            // fetched. Birthday arrives as a year-month-day string.
            var friend = new FacebookContact { FirstName = "Ann", LastName = "Lee", Birthday = "1985-03-09", pic = "http://127.0.0.1:1/ann.jpg" };

            var model = new ContactViewModel(friend, ann, null);
            Assert.Equal("Ann Lee <ann@example.org>", model.ContactName);
            // The name already matches, and the unreachable picture yields no Photo field, which
            // leaves Birthday.
            Assert.Equal(new[] { "Birthday" }, Offered(model));
            model.SyncAllFields();
            Assert.Equal(new DateTime(1985, 3, 9), ann.Birthday);
            Assert.False(ann.HasPicture);
        }

        [Fact]
        public async Task FacebookFriends_AreNoLongerAwaitedOnceTheServiceShutsDown()
        {
            var provider = new FBServiceProvider(null);
            provider.Initialize(BindingManager.CreateInstance(new Facebook.Session.ConnectSession("key", "secret")));
            // The Friends getter runs on a pool thread, where it is expected to be waiting for the
            // friends when the service shuts down.
            Task<FacebookContactCollection> friends = Task.Run(() => provider.Friends);
            // Gives the getter time to start waiting before Shutdown.
            await Task.Delay(300);

            // A failed initialization shuts the service down, and the user cancels the new login.
            provider.Shutdown();
            // WhenAny returns whichever task finishes first, so this fails if the 5-second delay
            // wins, that is, if the getter is still waiting.
            Assert.Same(friends, await Task.WhenAny(friends, Task.Delay(5000)));
            Assert.Null(await friends);
        }

        [Fact]
        public void Intervals_MapToTheirSpans()
        {
            Assert.Equal(TimeSpan.FromHours(1), TimeSpanHelpers.GetTimeSpan(ScanInterval.onceHour));
            Assert.Equal(TimeSpan.FromDays(7), TimeSpanHelpers.GetTimeSpan(ScanInterval.everyWeek));
            Assert.Equal(TimeSpan.FromDays(2), TimeSpanHelpers.GetTimeSpan(SendToServerInterval.everyTwoDays));
            Assert.Equal(TimeSpan.FromMinutes(15), TimeSpanHelpers.GetTimeSpan(FromServerInterval.every15minutes));
            Assert.Equal(TimeSpan.FromHours(8), TimeSpanHelpers.GetTimeSpan(FromServerInterval.every8Hour));
            Assert.Equal(TimeSpan.FromDays(7), TimeSpanHelpers.GetTimeSpan(FacebookInterval.everyWeek));

            // Event-driven schedules have no span.
            Assert.Equal(TimeSpanHelpers.InvalidTimeSpan, TimeSpanHelpers.GetTimeSpan(ScanInterval.onRead));
            Assert.Equal(TimeSpanHelpers.InvalidTimeSpan, TimeSpanHelpers.GetTimeSpan(SendToServerInterval.immediate));
            Assert.Equal(TimeSpanHelpers.InvalidTimeSpan, TimeSpanHelpers.GetTimeSpan(SendToServerInterval.atExit));
            Assert.Equal(TimeSpanHelpers.InvalidTimeSpan, TimeSpanHelpers.GetTimeSpan(FromServerInterval.atExit));
            Assert.Equal(TimeSpanHelpers.InvalidTimeSpan, TimeSpanHelpers.GetTimeSpan(FacebookInterval.onCreateContact));
        }

        [Fact]
        public void Preferences_DefaultToHourlySyncWithTheFooterOn()
        {
            var preferences = new Preferences();

            Assert.Equal(ScanInterval.onceHour, preferences.ScanInterval);
            // Each Idx picks the display text of the current choice from its Items list. This is
            // how the defaults read "hourly" and, for Facebook, "after saving contact info".
            Assert.Equal("hourly", preferences.ScanIntervalItems[preferences.ScanIntervalIdx]);
            Assert.Equal("hourly", preferences.ToServerIntervalItems[preferences.SendToServerIntervalIdx]);
            Assert.Equal("hourly", preferences.FromServerIntervalItems[preferences.ChangesFromServerIntervalIdx]);
            Assert.Equal("after saving contact info", preferences.FaceboookIntervalItems[preferences.FacebookIntervalIdx]);
            Assert.True(preferences.AddFooterLine);
            Assert.False(preferences.AutomaticallyApplyScannerChanges);
            Assert.False(preferences.AutomaticallyApplyServerChanges);
            Assert.False(preferences.FacebookIntegrationEnabled);
            Assert.Equal(DateTime.MinValue, preferences.LastScanTime);
            Assert.Equal(DateTime.MinValue, preferences.LastSendToServerTime);
        }
    }
}
