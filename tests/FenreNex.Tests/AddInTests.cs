using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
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
    /// inside Outlook don't run here.
    /// </summary>
    public class AddInTests : IDisposable
    {
        private readonly System.Collections.Generic.List<ContactViewModel> _models = new System.Collections.Generic.List<ContactViewModel>();
        private readonly Items _contacts = new Application().GetNamespace("MAPI")
            .GetDefaultFolder(OlDefaultFolders.olFolderContacts).Items;

        /// <summary>A picture file: a dark disc on white, or the same inverted.</summary>
        private static string Picture(bool inverted)
        {
            string path = Path.GetTempFileName();
            using (var bitmap = new Bitmap(48, 48))
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.Clear(inverted ? Color.Black : Color.White);
                g.FillEllipse(inverted ? Brushes.White : Brushes.Black, 4, 4, 30, 30);
                bitmap.Save(path, ImageFormat.Png);
            }
            return path;
        }

        private ContactItem NewContact(string fullName, string email)
        {
            var contact = (ContactItem)_contacts.Add(OlItemType.olContactItem);
            contact.FullName = fullName;
            contact.Email1Address = email;
            return contact;
        }

        /// <summary>
        /// Disposing the models deletes the picture files they wrote.
        /// </summary>
        public void Dispose()
        {
            _models.ForEach(m => m.Dispose());
        }

        private string[] Offered(ContactViewModel model)
        {
            _models.Add(model);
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
            bob.UserProperties.Add("RelationShipStrength", OlUserPropertyType.olText, false, Missing.Value).Value = "3";
            string picture = Picture(false);
            bob.AddPicture(picture);
            bob.Save();

            AddInContact server = ServerInteractionHelpers.GetAddInContact(bob);
            Assert.Equal("bob.jones@jonesco.com", server.ItemKey);
            Assert.Equal("Bob Jones", server.DisplayName);
            Assert.Equal(2, server.Gender);
            Assert.Equal(3, server.RelationShipStrength);
            Assert.Null(server.Anniversary);
            Assert.Equal(new DateTime(1980, 5, 17).ToUniversalTime(),
                         DateTime.Parse(server.Birthday, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind));
            Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(picture)), server.Picture);
            Assert.Equal(bob.LastModificationTime.ToUniversalTime(), server.GetLastModificationTime());

            ContactItem copy = NewContact(null, "bob.jones@jonesco.com");
            var model = new ContactViewModel(server, copy, null);
            Assert.Contains("Photo", Offered(model));
            model.SyncAllFields();
            Assert.Equal("Bob", copy.FirstName);
            Assert.Equal("CTO", copy.JobTitle);
            Assert.Equal(OlGender.olMale, copy.Gender);
            Assert.Equal(new DateTime(1980, 5, 17), copy.Birthday);
            Assert.Equal(new DateTime(4501, 1, 1), copy.Anniversary);
            Assert.True(copy.HasPicture);

            // Once copied nothing is left to offer: equal pictures compare equal through ImageUtils.
            Assert.Empty(Offered(new ContactViewModel(server, copy, null)));
            server.Picture = Convert.ToBase64String(File.ReadAllBytes(Picture(true)));
            Assert.Equal(new[] { "Photo" }, Offered(new ContactViewModel(server, copy, null)));
        }

        [Fact]
        public void Signature_OffersOnlyWhatDiffersFromTheContact()
        {
            var scanner = new SignatureScanner
            {
                MailItem = new MailItem { SenderName = "John Smith", SenderEmailAddress = "john.smith@acmewidgets.com", Body = SignatureScannerTests.Letter }
            };
            scanner.Scan();
            ContactItem john = NewContact("John Smith", "john.smith@acmewidgets.com");
            john.BusinessTelephoneNumber = "217.555.0142";
            john.MobileTelephoneNumber = "217 555 0100";

            var model = new ContactViewModel(scanner.Signature, john, new Mgr());
            Assert.Equal("John Smith <john.smith@acmewidgets.com>", model.ContactName);
            Assert.Equal(new[] { "Job Title", "Company Name", "Web Page", "Business Address", "Business Fax", "Cell Phone" },
                         Offered(model));

            model.Fields.Single(f => f.FieldName == "Cell Phone").Sync();
            Assert.Equal("(217) 555-0199", john.MobileTelephoneNumber);
            Assert.True(model.Dirty);
            model.SyncAllFields();
            Assert.Equal("Senior Sales Manager", john.JobTitle);
            Assert.Equal("217.555.0142", john.BusinessTelephoneNumber);
            Assert.Empty(Offered(model));
        }

        [Fact]
        public void SignatureOfAnUnknownSender_CreatesTheContactWhenSaved()
        {
            var mgr = new Mgr();
            typeof(Mgr).GetProperty("Contacts", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(mgr, _contacts);
            var scanner = new SignatureScanner();
            scanner.ScanPlainBody(SignatureScannerTests.Letter.Replace("www.acmewidgets.com", "jsmith@acmewidgets.com"));

            var model = new ContactViewModel(scanner.Signature, null, mgr);
            Assert.Equal(string.Empty, model.Fields.First().OldValue);
            model.SyncAllFields();
            new MigrationViewModel(new ObservableCollection<ContactViewModel> { model }, _contacts, true).SaveChanges();

            ContactItem created = mgr.FindContactByMail("JSmith@acmewidgets.com");
            Assert.Same(model.Contact, created);
            Assert.Equal("Acme Widgets Inc.", created.CompanyName);
            Assert.Equal("(217) 555-0143", created.BusinessFaxNumber);
            Assert.Same(created, mgr.CreateAddNewContact("jsmith@ACMEWIDGETS.com"));
        }

        [Fact]
        public void FacebookFriend_OffersBirthdayButNoUnreachablePicture()
        {
            ContactItem ann = NewContact("Ann Lee", "ann@example.org");
            var friend = new FacebookContact { FirstName = "Ann", LastName = "Lee", Birthday = "1985-03-09", pic = "http://127.0.0.1:1/ann.jpg" };

            var model = new ContactViewModel(friend, ann, null);
            Assert.Equal("Ann Lee <ann@example.org>", model.ContactName);
            Assert.Equal(new[] { "Birthday" }, Offered(model));
            model.SyncAllFields();
            Assert.Equal(new DateTime(1985, 3, 9), ann.Birthday);
            Assert.False(ann.HasPicture);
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
