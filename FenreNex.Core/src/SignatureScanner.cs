/*
 * Builds a Signature from one message, taken either from an .eml file path or from an Outlook
 * MailItem, and passes sender name, address, plain body and HTML body to Signature.Load. In Scan,
 * MailPath takes priority over MailItem. Each scan replaces Signature with a new instance, so
 * callers set the source first and read Signature afterwards.
 */
using System;
using System.IO;
using Microsoft.Office.Interop.Outlook;

namespace FenreNex.Core
{
    public class SignatureScanner
    {
        public SignatureScanner()
        {
        }

        public MailItem MailItem { get; set; }
        public Signature Signature { get; set; }

        public string MailPath { get; set; }
        private EMLReader EMLReader { get; set; }

        private string GetMailFromMailItem(MailItem mail)
        {
            // Senders of type "EX" are looked up as a recipient through the MAPI namespace and
            // their address entry's Address is returned; any failure is traced and yields an empty
            // string rather than an exception.
            if (mail.SenderEmailType == "EX")
            {
                try
                {
                    NameSpace ns = mail.Application.GetNamespace("MAPI");
                    Recipient r = ns.CreateRecipient(mail.SenderEmailAddress);
                    AddressEntry ae = r.AddressEntry;
                    return ae.Address; // Returns the Exchange address of the sender

                }
                catch (System.Exception exc)
                {
                    System.Diagnostics.Trace.WriteLine(String.Format("Error during resolving exchange path into actual email has occurred: {0}", exc.Message));
                    return String.Empty;
                }
            }
            else
            {
                return mail.SenderEmailAddress; // Returns the smtp email
            }
        }

        public void Scan()
        {
            Signature = new Signature();
            if (!String.IsNullOrEmpty(MailPath))
            {
                ReadEML();
                if (EMLReader != null)
                {
                    // EML input supplies no separate sender address, so an empty string is passed
                    // in its place.
                    Signature.Load(EMLReader.From, String.Empty, EMLReader.Body, EMLReader.HTMLBody);
                }
            }
            else if (MailItem != null)
            {
                Signature.Load(MailItem.SenderName, GetMailFromMailItem(MailItem), MailItem.Body, MailItem.HTMLBody); 
            }
        }

        public void ScanPlainBody(string body)
        {
            Signature = new Signature();
            Signature.Load(String.Empty, String.Empty, body, String.Empty);
        }

        private void ReadEML()
        {
            try
            {
                using (FileStream fs = File.Open(MailPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    EMLReader = new EMLReader(fs);
                    fs.Close();
                }
            }
            catch (IOException)
            {
                // Clears any reader left from an earlier scan before rethrowing, so the exception
                // propagates out of Scan.
                EMLReader = null;
                throw;
            }
        }
    }
}
