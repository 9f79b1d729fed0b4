// Stand-in for Outlook's MailItem (Microsoft.Office.Interop.Outlook), kept in memory.
namespace Microsoft.Office.Interop.Outlook
{
    public class MailItem
    {
        public Application Application { get; set; }
        /// <summary>"SMTP" for an internet sender, "EX" for an Exchange one.</summary>
        public string SenderEmailType { get; set; }
        public string SenderEmailAddress { get; set; }
        public string SenderName { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public string HTMLBody { get; set; }
    }
}
