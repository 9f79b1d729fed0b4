/*
 * Tests SignatureScanner on saved mail files, on Outlook MailItem objects, and on plain text given
 * to ScanPlainBody. Most cases wrap the same sample letter and compare the resulting Signature, so
 * one helper asserts the full expected field set. The file cases cover MIME decoding:
 * quoted-printable, base64 and nested multiparts. The MailItem cases cover resolving the sender,
 * quoted replies and forwards. The plain-text cases cover closing words and how phone labels or
 * their order assign numbers.
 */
using System;
using System.IO;
using System.Text;
using FenreNex.Core;
using Microsoft.Office.Interop.Outlook;
using Xunit;

namespace FenreNex.Tests
{
    public class SignatureScannerTests
    {
        /// <summary>
        /// A letter whose signature block follows the closing words. The block holds a name, title,
        /// company, street address, three labelled phone lines and a web address. Other inputs are
        /// built by replacing parts of it.
        /// </summary>
        internal const string Letter =
            "Hello Jane,\n\nThank you for your interest. Please find our price list attached.\n\n" +
            "Best regards,\nJohn Smith\nSenior Sales Manager\nAcme Widgets Inc.\n" +
            "1200 Main Street, Springfield, IL 62704\nOffice: (217) 555-0142\nCell: (217) 555-0199\n" +
            "Fax: (217) 555-0143\nwww.acmewidgets.com\n";

        /// <summary>
        /// A header with the sender's display name and address; in the file scans these supply
        /// FullName and Email, which the body alone does not.
        /// </summary>
        private const string From = "From: \"John Smith\" <john.smith@acmewidgets.com>\n";

        private static Signature ScanFile(string eml)
        {
            string path = Path.GetTempFileName();
            // Line ends are converted to CRLF, as stored mail files use.
            File.WriteAllText(path, eml.Replace("\n", "\r\n"));
            try
            {
                // Held open by a mail client that lets others read it.
                using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                {
                    // The file is already open for writing with read sharing, so the scanner's own
                    // open must allow write sharing or it throws.
                    var scanner = new SignatureScanner { MailPath = path };
                    scanner.Scan();
                    return scanner.Signature;
                }
            }
            finally
            {
                // Runs after the using block has closed the stream, so the delete is not blocked
                // by it.
                File.Delete(path);
            }
        }

        private static void AssertJohnSmith(Signature s)
        {
            Assert.Equal("John Smith", s.FullName);
            Assert.Equal("john.smith@acmewidgets.com", s.Email);
            Assert.Equal("Senior Sales Manager", s.JobTitle);
            Assert.Equal("Acme Widgets Inc.", s.Company);
            Assert.Equal("1200 Main Street, Springfield, IL 62704", s.Address);
            Assert.Equal("(217) 555-0142", s.Phone);
            Assert.Equal("(217) 555-0199", s.CellPhone);
            Assert.Equal("(217) 555-0143", s.Fax);
            Assert.Equal("www.acmewidgets.com", s.WebSite);
        }

        /// <summary>
        /// Encodes UTF-8 text as base64 broken into lines of at most 76 characters. For example,
        /// 100 base64 characters become a 76-character line and a 24-character line.
        /// </summary>
        private static string Base64Lines(string text)
        {
            string b = Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
            var sb = new StringBuilder();
            for (int i = 0; i < b.Length; i += 76)
                sb.Append(b.Substring(i, Math.Min(76, b.Length - i))).Append('\n');
            return sb.ToString();
        }

        [Fact]
        public void SavedQuotedPrintableMail_FillsEveryField()
        {
            // Adds a soft line break (= at line end), an escaped equals sign and an escaped dot.
            // The decoder must undo all three to give back the letter's text.
            string qp = Letter.Replace("Please find", "Please=\nfind").Replace("attached", "attached =3D")
                .Replace("Inc.", "Inc=2E");
            // The charset parameter sits on a folded header line, so headers must be unfolded
            // before it can be read.
            Signature s = ScanFile(From + "Subject: Offer\nContent-Type: text/plain;\n charset=\"iso-8859-1\"\n" +
                                   "Content-Transfer-Encoding: quoted-printable\n\n" + qp);

            AssertJohnSmith(s);
            // Here SignatureBody starts at the line break after the closing words, and a text-only
            // mail leaves HtmlBody null.
            Assert.StartsWith("\nJohn Smith\nSenior Sales Manager", s.SignatureBody);
            Assert.Null(s.HtmlBody);

            // UTF-8 characters escaped as several bytes.
            s = ScanFile(From + "Content-Type: text/plain; charset=utf-8\nContent-Transfer-Encoding: quoted-printable\n\n" +
                         Letter.Replace("Manager\n", "Manager =E2=80=93 Caf=C3=A9 Export\n"));
            // Each multi-byte escape sequence must be gathered and decoded as UTF-8 to give the
            // dash and the accented letter.
            Assert.Contains("Manager \u2013 Caf\u00e9 Export", s.SignatureBody);
        }

        [Fact]
        public void NestedMultipartBase64Mail_ReadsTextPartAndKeepsHtml()
        {
            // The text before and after the html element is expected to be left out of HtmlBody.
            const string html = "<p>Hi</p><html><body>Best regards,<br>John Smith</body></html>trailer";
            // The outer boundary is quoted on a folded line and the inner one is bare, and a
            // preamble comes before the first part. The named text part after the alternatives
            // carries its own phone line, which must not replace the letter's phone.
            Signature s = ScanFile(From + "Content-Type: multipart/mixed;\n boundary=\"outer\"\n\npreamble\n--outer\n" +
                                   "Content-Type: multipart/alternative; boundary=inner\n\n--inner\n" +
                                   "Content-Type: text/plain; charset=utf-8\nContent-Transfer-Encoding: base64\n\n" +
                                   Base64Lines(Letter) + "--inner\nContent-Type: text/html\nContent-Transfer-Encoding: base64\n\n" +
                                   Base64Lines(html) + "--inner--\n--outer\nContent-Type: text/plain; name=\"notes.txt\"\n\n" +
                                   "Phone: 999-999-9999\n--outer--\n");

            AssertJohnSmith(s);
            // Only the html element itself is kept from the decoded HTML part.
            Assert.Equal("<html><body>Best regards,<br>John Smith</body></html>", s.HtmlBody);
        }

        [Fact]
        public void PlainBody_FindsSignatureByClosingWords()
        {
            var scanner = new SignatureScanner();
            // With no sender known, FullName comes back empty. The body fields are still found,
            // and SignatureBody begins at the closing words.
            scanner.ScanPlainBody(Letter);

            Assert.Equal(string.Empty, scanner.Signature.FullName);
            Assert.Equal("Senior Sales Manager", scanner.Signature.JobTitle);
            Assert.Equal("(217) 555-0199", scanner.Signature.CellPhone);
            Assert.Equal("www.acmewidgets.com", scanner.Signature.WebSite);
            Assert.StartsWith("Best regards,", scanner.Signature.SignatureBody);

            var signature = new Signature();
            // Load given only the plain body finds the same job title as the scanner.
            signature.Load(null, null, Letter, null);
            Assert.Equal("Senior Sales Manager", signature.JobTitle);
        }

        [Fact]
        public void OutlookMail_ResolvesExchangeSenderThroughMapi()
        {
            var outlook = new Application();
            // An Exchange-type sender has a directory path as its address. The scanner must find
            // the address-book entry with that ID to get the SMTP address.
            outlook.Session.AddressBook.Add(new AddressEntry
            {
                Name = "John Smith", ID = "/o=Acme/ou=Sales/cn=Recipients/cn=jsmith", Address = "john.smith@acmewidgets.com"
            });
            var mail = new MailItem
            {
                Application = outlook, SenderEmailType = "EX", SenderName = "John Smith",
                SenderEmailAddress = "/o=Acme/ou=Sales/cn=Recipients/cn=jsmith", Body = Letter
            };

            var scanner = new SignatureScanner { MailItem = mail };
            scanner.Scan();
            AssertJohnSmith(scanner.Signature);

            // An Exchange sender the address book does not know leaves the address to the signature.
            mail.SenderEmailAddress = "/o=Acme/cn=unknown";
            // With no address-book entry for the ID, Email comes from an address written in the
            // signature, here put where the web line was.
            mail.Body = Letter.Replace("www.acmewidgets.com", "john.smith@acmewidgets.com");
            scanner.Scan();
            Assert.Equal("john.smith@acmewidgets.com", scanner.Signature.Email);
            Assert.Equal("Senior Sales Manager", scanner.Signature.JobTitle);

            // A display name is text, not a pattern.
            scanner.MailItem = new MailItem { SenderName = "John Smith :-)", SenderEmailAddress = "john.smith@acmewidgets.com", Body = Letter };
            // A fax found with the punctuated display name shows the scan completes normally
            // instead of failing on the name.
            scanner.Scan();
            Assert.Equal("(217) 555-0143", scanner.Signature.Fax);
        }

        [Fact]
        public void SenderGivenOnlyByAddress_IsTakenAsEmailWithoutScanning()
        {
            var scanner = new SignatureScanner
            {
                MailItem = new MailItem { SenderEmailType = "SMTP", SenderName = "john.smith@acmewidgets.com", Body = Letter }
            };
            // When the display name is itself an address, it becomes Email and the body is not
            // scanned, so FullName is empty and JobTitle stays null.
            scanner.Scan();

            Assert.Equal("john.smith@acmewidgets.com", scanner.Signature.Email);
            Assert.Equal(string.Empty, scanner.Signature.FullName);
            Assert.Null(scanner.Signature.JobTitle);
        }

        [Fact]
        public void QuotedReplies_AreCutAway()
        {
            const string reply = "Thanks, that works for us.\n\nBob Jones\nChief Technology Officer\nPhone: 312-555-0100\n\n";
            // Puts the whole letter under an attribution line and a quote prefix. Scanning must
            // stop there, so the quoted signature's cell phone stays null.
            string quoted = "On Mon, Dec 7, 2026 at 10:00 AM John Smith <john.smith@acmewidgets.com> wrote:\n> " +
                            Letter.Replace("\n", "\n> ");
            var scanner = new SignatureScanner
            {
                MailItem = new MailItem { SenderName = "Bob Jones", SenderEmailAddress = "bob@jonesco.com", Body = reply + quoted }
            };
            scanner.Scan();
            Assert.Equal("Chief Technology Officer", scanner.Signature.JobTitle);
            Assert.Equal("312-555-0100", scanner.Signature.Phone);
            Assert.Null(scanner.Signature.CellPhone);

            // A separator line before the earlier mail also cuts it off, so that mail's street
            // address is not taken.
            scanner.MailItem.Body = reply + "-----Original Message-----\nFrom: John Smith\n\n" + Letter;
            scanner.Scan();
            Assert.Equal("312-555-0100", scanner.Signature.Phone);
            Assert.Null(scanner.Signature.Address);
        }

        [Fact]
        public void ForwardedMail_TakesSenderFromForwardedHeaders()
        {
            string body = "---------- Forwarded message ----------\nFrom: John Smith <john.smith@acmewidgets.com>\n" +
                          "Date: Mon, 7 Dec 2026\nSubject: Offer\n\n" + Letter;
            var scanner = new SignatureScanner
            {
                MailItem = new MailItem { SenderName = "Jane Doe", SenderEmailAddress = "jane@example.org", Body = body }
            };
            scanner.Scan();

            // The forwarding mail's own sender is passed over in favour of the From line of the
            // forwarded headers.
            AssertJohnSmith(scanner.Signature);

            // A forward that opens with its subject, above an earlier mail's headers.
            const string earlier = "\nFrom: Jane Doe <jane@example.org>\nSent: Friday, December 4, 2026\n\nPlease send the list.\n";
            body = "-------- Forwarded Message --------\nSubject: Offer\nFrom: John Smith <john.smith@acmewidgets.com>\n\n" + Letter;
            // The second tail adds link text to the name and uses a To line instead of Sent. With
            // either tail, the signature must end at the web line and not run into the earlier
            // mail.
            foreach (string tail in new[] { earlier, earlier.Replace("Jane Doe", "HYPERLINK \"mailto:jane@example.org\" Jane Doe").Replace("Sent", "To") })
            {
                scanner.MailItem.Body = body + tail;
                scanner.Scan();
                Assert.EndsWith("www.acmewidgets.com\n", scanner.Signature.SignatureBody);
            }
        }

        [Fact]
        public void PhoneKinds_FollowLabelsOrElseTheirOrder()
        {
            var scanner = new SignatureScanner();
            // Labels decide the field whatever their order: M gives the cell phone, T the phone
            // and F the fax.
            scanner.ScanPlainBody("Regards,\nAnn Lee\nM: 312-555-0101\nT: 312-555-0102\nF: 312-555-0103\n");
            Assert.Equal("312-555-0102", scanner.Signature.Phone);
            Assert.Equal("312-555-0101", scanner.Signature.CellPhone);
            Assert.Equal("312-555-0103", scanner.Signature.Fax);

            // Unlabelled numbers fill phone, fax and cell phone in turn.
            scanner.ScanPlainBody("Regards,\nAnn Lee\n312-555-0101\n312-555-0102\n312-555-0103\n");
            Assert.Equal("312-555-0101", scanner.Signature.Phone);
            Assert.Equal("312-555-0102", scanner.Signature.Fax);
            Assert.Equal("312-555-0103", scanner.Signature.CellPhone);

            // The labelled number on the first line of the signature.
            scanner.ScanPlainBody("Hi Ann,\n\nThanks, call my cell 312-555-0101 after lunch.\nBob Jones\n");
            // There are no closing words here, yet the line before the name counts as part of the
            // signature, and the word before the number works as its label.
            Assert.Equal("312-555-0101", scanner.Signature.CellPhone);
        }
    }
}
