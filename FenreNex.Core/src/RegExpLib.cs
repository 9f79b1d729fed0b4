using System.Text.RegularExpressions;

namespace FenreNex.Core
{
    /// <summary>
    /// The patterns Signature reads a mail body with.
    /// </summary>
    internal static class RegExpLib
    {
        private const string emailPattern = @"[a-z0-9_%+'\-]+(\.[a-z0-9_%+'\-]+)*@[a-z0-9\-]+(\.[a-z0-9\-]+)*\.[a-z]{2,}";

        /// <summary>
        /// An address anywhere in a text.
        /// </summary>
        public static Regex emailRE1 = new Regex(emailPattern, RegexOptions.IgnoreCase);

        /// <summary>
        /// A text that is nothing but an address, optionally in angle brackets.
        /// </summary>
        public static Regex emailFull = new Regex(@"^\s*<?(mailto:)?" + emailPattern + @">?\s*$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Splits an address into the mailbox and the domain.
        /// </summary>
        public static Regex emailParse = new Regex(@"^\s*<?(?<user>[^@\s<]+)@(?<domain>[^@\s>]+)>?\s*$", RegexOptions.IgnoreCase);

        /// <summary>
        /// A web address with its scheme or a "www." host.
        /// </summary>
        public static Regex webUriLong = new Regex(@"\b(https?://|www\.)[a-z0-9\-]+(\.[a-z0-9\-]+)+(/[^\s""<>]*)?", RegexOptions.IgnoreCase);

        /// <summary>
        /// A bare host name such as "example.com".
        /// </summary>
        public static Regex webUriShort = new Regex(@"\b[a-z0-9\-]+(\.[a-z0-9\-]+)*\.(com|net|org|biz|info|edu|gov|co|io|us|uk|de|fr|ru|eu)\b(/[^\s""<>]*)?", RegexOptions.IgnoreCase);

        /// <summary>
        /// A North American number with its area code: (217) 555-0142, 217.555.0142, +1 217 555 0142.
        /// </summary>
        public static Regex usPhone1 = new Regex(@"(\+?1[ .\-]?)?\(?\d{3}\)?[ .\-]?\d{3}[ .\-]\d{4}");

        /// <summary>
        /// A local number without its area code: 555-0142.
        /// </summary>
        public static Regex usPhone2 = new Regex(@"\b\d{3}[.\-]\d{4}\b");

        /// <summary>
        /// A French number: +33 1 23 45 67 89 or 01.23.45.67.89.
        /// </summary>
        public static Regex francePhone1 = new Regex(@"(\+33[ .\-]?(\(0\))?|\b0)[1-9]([ .\-]?\d{2}){4}\b");

        /// <summary>
        /// Postal codes, each with the street line that goes before it.
        /// </summary>
        public static AddressRegexPair[] addresses =
        {
            // US: a state and a ZIP code; the street starts with its number.
            new AddressRegexPair(
                new Regex(@"\b[A-Z]{2},?[ \xA0]+\d{5}(-\d{4})?\b"),
                new Regex(@"\b\d+[ \xA0]+[a-z0-9 .]*\b(street|st|avenue|ave|road|rd|boulevard|blvd|drive|dr|lane|ln|way|place|pl|court|ct|suite|floor)\b", RegexOptions.IgnoreCase)),
            // UK: a postcode such as SW1A 1AA.
            new AddressRegexPair(
                new Regex(@"\b[A-Z]{1,2}\d[A-Z\d]?[ \xA0]+\d[A-Z]{2}\b"),
                new Regex(@"\b\d+[ \xA0]+[a-z .]*\b(street|road|lane|square|place|avenue)\b", RegexOptions.IgnoreCase)),
            // France and Germany: five digits before the town.
            new AddressRegexPair(
                new Regex(@"\b\d{5}[ \xA0]+[A-Z][a-z\-]+"),
                null)
        };

        /// <summary>
        /// Lines that open a quoted earlier message in a reply.
        /// </summary>
        public static Regex[] quotingMarks =
        {
            new Regex(@"^-+ *Original Message *-+", RegexOptions.Multiline | RegexOptions.IgnoreCase),
            new Regex(@"^On [^\n]+ wrote: *$", RegexOptions.Multiline),
            new Regex(@"^_{10,} *$", RegexOptions.Multiline)
        };

        /// <summary>
        /// A quoted line.
        /// </summary>
        public static Regex quote = new Regex(@"^[ \t]*>");

        /// <summary>
        /// The headers of an earlier mail below the new one.
        /// </summary>
        public static Regex newMailStart_From = new Regex(@"\n *From: [^\n]+\n *(Sent|Date): ", RegexOptions.IgnoreCase);

        /// <summary>
        /// An earlier mail's From line as Word writes it, with a HYPERLINK field code.
        /// </summary>
        public static Regex newMailStart_HYPERLINK = new Regex(@"From: [^\n]*HYPERLINK ""mailto:", RegexOptions.IgnoreCase);
    }
}
